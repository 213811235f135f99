/*
 * Implements a component license provider that, at design time, reads a product key from the
 * registry and saves it in the license context, and at run time recovers that key. Run-time
 * sources are the context, a static copy, a compiled .licenses resource or external file, and
 * finally the registry. Subclasses supply the product name, key prefix, licx line and the type
 * under which keys are stored. A run-time key must pass a checksum and is then kept in a static
 * field, so later calls skip resolution. Compiled license data is a Hashtable keyed by
 * assembly-qualified type name, matched without its Version part.
 */
namespace LicenseValidation
{
    using System;
    using System.CodeDom.Compiler;
    using System.Collections;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Reflection;
    using System.Reflection.Emit;
    using System.Runtime.InteropServices;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Security;
    using System.Security.Permissions;
    using System.Text;
    using System.Windows.Forms;
    using Microsoft.Win32;

    /// <summary>
    /// Derived classes implement ProductName, ProductNumber, LicXString and GetLicenseClassType.
    /// The base uses GetLicenseClassType, not the type being licensed, as the key under which saved
    /// licenses are stored and looked up.
    /// </summary>
    internal abstract class CalriToLicenseProvider : LicenseProvider
    {
        /// <summary>
        /// Holds the resolved run-time serial and, being static, is shared by every subclass. The
        /// empty string means no key has been accepted yet; once it is set, GetRunTimeLicense
        /// returns it without consulting the context or resources again.
        /// </summary>
        internal static string SerialNumber = string.Empty;
        /// <summary>
        /// Key found at design time, kept so a run-time lookup in the same AppDomain can use it
        /// when the context has no saved key.
        /// </summary>
        internal static string DesignLicenseKey = null;
        /// <summary>
        /// Set after the first script alert is written, so ShowWebAlert emits at most one per
        /// AppDomain.
        /// </summary>
        internal static bool WebAlertShown = false;
        private const string RebuildNotice = "***IMPORTANT***\r\nAny time you make changes to the licenses in your project, you MUST REBUILD (not Build or Start!) the PROJECT (not the Solution!) that contains the reference to the licensed DLL, or the changes will not be built into the application. \r\n\r\nWithin Visual Studio 2005 or later, you MUST right-click the licenses.licx file and select 'Rebuild Runtime Licenses'.";
        private const string ReferencingProjectNotice = "Also, please be aware that any Project that ultimately references a Contoso DLL must also include a licenses.licx file, and be compiled on a licensed machine.  This includes, for example, an executable that references a class library, that in turn references a Contoso DLL.";
        private const string ContactNotice = "\r\n\r\nPlease contact Contoso (www.contoso.example or 555.010.0100) for support or to license this product.";
        private const string TrialNotice = "\r\n\r\nNote: If you believe you are getting this trial in error, be sure to Rebuild (not Build\r\nor Start!) your Project (not Solution!).";
        private const string NotLicensedNotice = "This dll is not licensed for development.\r\n\r\nPlease contact Contoso support (contoso.example or 555.010.0100).";
        /// <summary>
        /// Contents of the compiled license data, keyed by assembly-qualified type name. It is
        /// loaded lazily by GetLicenseKeyFromResources and left as an empty Hashtable when nothing
        /// is found, so loading is not retried.
        /// </summary>
        internal Hashtable LicenseCache;

        /// <summary>
        /// Kernel32 is tried first; CoreDll, the Windows CE system library, is the fallback used by
        /// the Safe wrappers below.
        /// </summary>
        [DllImport("CoreDll.dll", EntryPoint="GetModuleHandle", SetLastError=true)]
        private static extern IntPtr CoreDllGetModuleHandle(IntPtr moduleName);
        [DllImport("CoreDll.dll", EntryPoint="GetModuleFileName", SetLastError=true)]
        private static extern int CoreDllGetModuleFileName(IntPtr module, StringBuilder ret, int bufsize);
        [DllImport("Kernel32.dll", EntryPoint="GetModuleHandle", SetLastError=true)]
        private static extern IntPtr Kernel32GetModuleHandle(IntPtr moduleName);
        [DllImport("Kernel32.dll", EntryPoint="GetModuleFileName", SetLastError=true)]
        private static extern int Kernel32GetModuleFileName(IntPtr module, StringBuilder ret, int bufsize);
        /// <summary>
        /// Entry point called by the LicenseManager. Design-time contexts read the key from the
        /// registry and save it; every other usage mode resolves a previously saved key.
        /// </summary>
        public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
        {
            if (context.UsageMode == LicenseUsageMode.Designtime)
            {
                return this.GetDesignTimeLicense(context, type, instance, allowExceptions);
            }
            return this.GetRunTimeLicense(context, type, instance, allowExceptions);
        }

        /// <summary>
        /// Detects an ASP.NET host by loaded assembly names that begin with webdev.webhost or
        /// app_web, compared in lower case.
        /// </summary>
        private bool IsWebHosted()
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.FullName.ToLower().StartsWith("webdev.webhost") || assembly.FullName.ToLower().StartsWith("app_web"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reaches HttpContext and HttpResponse through reflection, so no compile-time reference to
        /// System.Web is needed. Single quotes are escaped and CRLF is turned into a two-character
        /// escape so the text fits inside the JavaScript string literal.
        /// </summary>
        private static void ShowWebAlert(string productName)
        {
            Type type = Type.GetType("System.Web.X, System.Web, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a".Replace("X", "HttpContext"));
            Type type2 = Type.GetType("System.Web.X, System.Web, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a".Replace("X", "HttpResponse"));
            object target = type.InvokeMember("Current", BindingFlags.Static | BindingFlags.Public | BindingFlags.GetProperty, null, null, null);
            object obj3 = type.InvokeMember("Response", BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty, null, target, null);
            if (((target != null) && (obj3 != null)) && !WebAlertShown)
            {
                type2.InvokeMember("Write", BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod, null, obj3, new object[] { "<script type=\"text/javascript\">alert('" + productName.Replace("'", @"\'").Replace("\r\n", @"\r\n") + "');</script>" });
                WebAlertShown = true;
            }
        }

        /// <summary>
        /// A key that passes GetDesignLicense is saved into the context under GetLicenseClassType,
        /// which lets the license compiler embed it for run time.
        /// </summary>
        private License GetDesignTimeLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
        {
            string designLicense = this.GetDesignLicense();
            if (designLicense == null)
            {
                string str2 = "";
                try
                {
                    // Takes the second dot-separated segment of this assembly's name for the
                    // message. A name with no dot throws an index error, which is caught below and
                    // replaced by the word product.
                    string[] strArray = this.GetType().Assembly.GetName().Name.Split(new char[] { '.' });
                    str2 = strArray[1];
                }
                catch
                {
                    str2 = "product";
                }
                string message = this.ProductName() + " does not have a license installed. Please register your license by running the Registration utility found in the " + str2 + " Program Menu Group.";
                // With exceptions suppressed, the user sees a message box instead and the caller
                // gets null, meaning no license.
                if (!allowExceptions)
                {
                    this.ShowMessage(this.ProductName(), message, true);
                    return null;
                }
                throw new LicenseException(type, instance, message);
            }
            context.SetSavedLicenseKey(this.GetLicenseClassType(), designLicense);
            DesignLicenseKey = designLicense;
            return new SerialLicense(designLicense);
        }

        /// <summary>
        /// Only the first successful resolution does real work. A null key or a key failing the
        /// checksum leaves SerialNumber empty, so the next call tries again.
        /// </summary>
        private License GetRunTimeLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
        {
            if (SerialNumber == string.Empty)
            {
                string str = this.ResolveRunTimeLicenseKey(context, this.GetLicenseClassType(), instance, allowExceptions);
                if (str == null)
                {
                    return null;
                }
                if (!LicenseKeyValidator.HasValidChecksum(str))
                {
                    if (allowExceptions)
                    {
                        string message = "A corrupt CalriTo serial number has been found (" + str + "). Please contact Contoso at 555.010.0100.";
                        throw new LicenseException(type, instance, message);
                    }
                    return null;
                }
                SerialNumber = str;
            }
            return new SerialLicense(SerialNumber);
        }

        /// <summary>
        /// CreateSubKey opens each level under HKEY_LOCAL_MACHINE or creates it if missing, which
        /// needs write access. Any failure, such as insufficient rights, yields null.
        /// </summary>
        private RegistryKey OpenLicenseKey()
        {
            try
            {
                return Registry.LocalMachine.CreateSubKey("SOFTWARE").CreateSubKey("Briderix").CreateSubKey("CalriTo").CreateSubKey("License");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The registry value name is the product name with a leading "CalriTo " (9 characters)
        /// removed. The key must pass validation and begin with ProductNumber().
        /// </summary>
        protected virtual string GetDesignLicense()
        {
            string productName = this.ProductName();
            if (productName.StartsWith("CalriTo "))
            {
                productName = productName.Substring(9);
            }
            string str2 = this.ReadRegistryLicense(productName);
            if (LicenseKeyValidator.IsValidKey(str2) && str2.StartsWith(this.ProductNumber()))
            {
                return str2;
            }
            return null;
        }

        /// <summary>
        /// Sources are tried in order, each only when the previous one gave null: the key saved in
        /// the context, the static DesignLicenseKey, the compiled license data, then the registry
        /// as at design time.
        /// </summary>
        private string ResolveRunTimeLicenseKey(LicenseContext context, Type type, object instance, bool allowExceptions)
        {
            string savedLicenseKey = context.GetSavedLicenseKey(this.GetLicenseClassType(), null);
            if ((savedLicenseKey == null) && (DesignLicenseKey != null))
            {
                savedLicenseKey = DesignLicenseKey;
            }
            if (savedLicenseKey == null)
            {
                savedLicenseKey = this.GetLicenseKeyFromResources(this.GetLicenseClassType(), null);
            }
            if (savedLicenseKey == null)
            {
                savedLicenseKey = this.GetDesignLicense();
            }
            if (savedLicenseKey == null)
            {
                // The message embeds LicXString so the user sees the exact line to add to
                // licenses.licx.
                string message = "This product has not been added to the Project's licenses.licx file.  If your Project does not have a licenses.licx file already, you must create a text file named \"licenses.licx\" and add it to your PROJECT (not the Solution).  <continued...>\r\n\r\nYou must then add the following line to the file:\r\n" + this.LicXString() + "\r\n\r\nIf the project already contains a licenses.licx, simply append this line to the file.  For more information, please see the \"Creating the Licenses.licx File\" page in the Online Help.  \r\n\r\n***IMPORTANT***\r\nAny time you make changes to the licenses in your project, you MUST REBUILD (not Build or Start!) the PROJECT (not the Solution!) that contains the reference to the licensed DLL, or the changes will not be built into the application. \r\n\r\nWithin Visual Studio 2005 or later, you MUST right-click the licenses.licx file and select 'Rebuild Runtime Licenses'.\r\n\r\nAlso, please be aware that any Project that ultimately references a Contoso DLL must also include a licenses.licx file, and be compiled on a licensed machine.  This includes, for example, an executable that references a class library, that in turn references a Contoso DLL.";
                if (allowExceptions)
                {
                    throw new LicenseException(type, instance, message);
                }
                return null;
            }
            return savedLicenseKey;
        }

        private string TrialCaption
        {
            get
            {
                return (this.ProductName() + " (Trial)");
            }
        }

        /// <summary>
        /// The box appears only when OpenLicenseKey succeeds, so without access to the machine key
        /// nothing is shown. DefaultDesktopOnly lets it show without an owner window.
        /// </summary>
        private void ShowMessage(string caption, string text, bool isError)
        {
            RegistryKey key = this.OpenLicenseKey();
            if (key != null)
            {
                MessageBox.Show(text, caption, MessageBoxButtons.OK, isError ? MessageBoxIcon.Hand : MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
            }
        }

        protected abstract string ProductName();
        protected abstract string ProductNumber();
        /// <summary>
        /// Looks in the current-user hive first, then the machine hive, then the 32-bit view under
        /// Wow6432Node. The first value found wins and is returned as text; an error in one
        /// location just moves on to the next.
        /// </summary>
        protected string ReadRegistryLicense(string valueName)
        {
            RegistryKey key = null;
            try
            {
                key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Briderix\CalriTo\License");
                if (key != null)
                {
                    object ov = key.GetValue(valueName);
                    if (ov != null)
                    {
                        return ov.ToString();
                    }
                }
            }
            catch
            {
                key = null;
            }

            try
            {
                key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Briderix\CalriTo\License");
                if (key != null)
                {
                    object ov = key.GetValue(valueName);
                    if (ov != null)
                    {
                        return ov.ToString();
                    }
                }
            }
            catch
            {
                key = null;
            }

            try
            {
                key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Briderix\CalriTo\License");
                if (key != null)
                {
                    object ov = key.GetValue(valueName);
                    if (ov != null)
                    {
                        return ov.ToString();
                    }
                }
            }
            catch
            {
                key = null;
            }
            return null;
        }

        /// <summary>
        /// Rate-limits reminders. LastNag holds N- followed by DateTime ticks in invariant format.
        /// If now is after that stamp but less than 45 minutes later, the result is false and the
        /// stamp stays. Otherwise the stamp is reset to now and the result is true: a stamp 50
        /// minutes old, a stamp in the future after a clock change, or a missing value all nag.
        /// With no key available it always nags.
        /// </summary>
        private bool ShouldNag()
        {
            RegistryKey key = this.OpenLicenseKey();
            if (key != null)
            {
                object obj2 = key.GetValue("LastNag");
                if ((obj2 != null) && obj2.ToString().StartsWith("N-"))
                {
                    DateTime lastNag = new DateTime(long.Parse(obj2.ToString().Substring(2), CultureInfo.InvariantCulture));
                    if ((DateTime.Now.Ticks < lastNag.AddMinutes((double) 45.0).Ticks) && (DateTime.Now.Ticks > lastNag.Ticks))
                    {
                        return false;
                    }
                }
                key.SetValue("LastNag", "N-" + DateTime.Now.Ticks.ToString(CultureInfo.InvariantCulture));
                key.Close();
            }
            return true;
        }

        /// <summary>
        /// Builds LicenseCache once per provider instance, then returns the key stored for
        /// licensedType, or null when the table has no such entry.
        /// </summary>
        private string GetLicenseKeyFromResources(Type licensedType, Assembly resourceAssembly)
        {
            if (LicenseCache == null)
            {
                Uri uri = null;
                if (resourceAssembly == null)
                {
                    // LicenseFile and ApplicationBase come from the AppDomain setup, and
                    // ApplicationBase is read under an asserted file permission. Both must be set
                    // for the external license file URI to be formed relative to the application
                    // base.
                    string licenseFile = AppDomain.CurrentDomain.SetupInformation.LicenseFile;
                    new FileIOPermission(PermissionState.Unrestricted).Assert();
                    string applicationBase;
                    try
                    {
                        applicationBase = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
                    }
                    finally
                    {
                        CodeAccessPermission.RevertAssert();
                    }
                    if ((licenseFile != null) && (applicationBase != null))
                    {
                        uri = new Uri(new Uri(applicationBase), licenseFile);
                    }
                }
                // Without an external file, the entry assembly's embedded resource named after its
                // file is used, for example app.exe.licenses. A host with no managed entry
                // assembly falls through to scanning every loaded assembly.
                if ((uri == null) && (resourceAssembly == null))
                {
                    resourceAssembly = Assembly.GetEntryAssembly();
                    if (resourceAssembly == null)
                    {
                        foreach (Assembly assembly2 in AppDomain.CurrentDomain.GetAssemblies())
                        {
                            // Dynamic AssemblyBuilder instances have no code base on disk, so they
                            // are skipped.
                            if (!(assembly2 is AssemblyBuilder))
                            {
                                string localPath = new Uri(assembly2.EscapedCodeBase).LocalPath;
                                localPath = new FileInfo(localPath).Name;
                                Stream stream = assembly2.GetManifestResourceStream(localPath + ".licenses");
                                if (stream == null)
                                {
                                    stream = this.FindManifestResource(assembly2, localPath + ".licenses");
                                }
                                if (stream != null)
                                {
                                    // Each loaded resource replaces LicenseCache. The scan stops
                                    // at the first one that lists licensedType; otherwise the last
                                    // one loaded remains.
                                    this.LoadLicenseCache(stream, localPath.ToUpper(CultureInfo.InvariantCulture));
                                    if (this.ContainsLicenseFor(licensedType))
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        string name = new Uri(resourceAssembly.EscapedCodeBase).LocalPath;
                        name = new FileInfo(name).Name;
                        string str4 = name + ".licenses";
                        Stream stream2 = resourceAssembly.GetManifestResourceStream(str4);
                        // Falls back to a case-insensitive name match because the resource name's
                        // casing can differ from the file name's.
                        if (stream2 == null)
                        {
                            string str5 = null;
                            CompareInfo compareInfo = CultureInfo.InvariantCulture.CompareInfo;
                            foreach (string str6 in resourceAssembly.GetManifestResourceNames())
                            {
                                if (compareInfo.Compare(str6, str4, CompareOptions.IgnoreCase) == 0)
                                {
                                    str5 = str6;
                                    break;
                                }
                            }
                            if (str5 != null)
                            {
                                stream2 = resourceAssembly.GetManifestResourceStream(str5);
                            }
                        }
                        if (stream2 != null)
                        {
                            this.LoadLicenseCache(stream2, name.ToUpper(CultureInfo.InvariantCulture));
                        }
                    }
                }
                // The external file is read only when no resource was loaded. Its key is the file
                // name without the last extension, so app.exe.licenses gives APP.EXE, matching the
                // upper-cased name used on the resource path.
                if ((uri != null) && (LicenseCache == null))
                {
                    Stream stream3 = OpenLicenseFile(uri);
                    if (stream3 != null)
                    {
                        string[] segments = uri.Segments;
                        string str7 = segments[segments.Length - 1];
                        string str8 = str7.Substring(0, str7.LastIndexOf("."));
                        this.LoadLicenseCache(stream3, str8.ToUpper(CultureInfo.InvariantCulture));
                    }
                }
                // An empty table marks the cache as loaded so later calls skip the search.
                if (LicenseCache == null)
                {
                    LicenseCache = new Hashtable();
                }
            }
            // Finds a cache key naming the same type with any Version. If none matches, the exact
            // assembly-qualified name is used, and the Hashtable indexer returns null for a
            // missing key.
            string strippedName = this.StripVersion(licensedType.AssemblyQualifiedName);
            string assemblyQualifiedName = licensedType.AssemblyQualifiedName;
            foreach (object obj2 in LicenseCache.Keys)
            {
                string str10 = obj2 as string;
                if (str10 != null)
                {
                    str10 = this.StripVersion(str10);
                    if (str10.Equals(strippedName))
                    {
                        assemblyQualifiedName = obj2 as string;
                        break;
                    }
                }
            }
            return (string) LicenseCache[assemblyQualifiedName];
        }

        /// <summary>
        /// Returns the stream for the first resource whose name equals resourceName ignoring case,
        /// or for resourceName itself when none matches.
        /// </summary>
        private Stream FindManifestResource(Assembly assembly, string resourceName)
        {
            CompareInfo compareInfo = CultureInfo.InvariantCulture.CompareInfo;
            foreach (string str in assembly.GetManifestResourceNames())
            {
                if (compareInfo.Compare(str, resourceName, CompareOptions.IgnoreCase) == 0)
                {
                    resourceName = str;
                    break;
                }
            }
            return assembly.GetManifestResourceStream(resourceName);
        }

        /// <summary>
        /// The stream must hold an object array whose first element equals cryptoKey, the
        /// upper-cased assembly file name, and whose second is the Hashtable. Any other shape, or a
        /// different name, leaves LicenseCache unchanged.
        /// </summary>
        internal void LoadLicenseCache(Stream stream, string cryptoKey)
        {
            IFormatter formatter = new BinaryFormatter();
            formatter.Binder = new LicenseCacheBinder();
            // PermitOnly restricts the deserialization to the serialization-formatter permission,
            // and the Assert lets it proceed under partial trust. Both are reverted in the finally
            // block.
            new SecurityPermission(SecurityPermissionFlag.SerializationFormatter).PermitOnly();
            new SecurityPermission(SecurityPermissionFlag.SerializationFormatter).Assert();
            object obj2;
            try
            {
                obj2 = formatter.Deserialize(stream);
            }
            finally
            {
                CodeAccessPermission.RevertAssert();
                CodeAccessPermission.RevertPermitOnly();
            }
            if (obj2 is object[])
            {
                object[] objArray = (object[]) obj2;
                if ((objArray[0] is string) && (((string) objArray[0]) == cryptoKey))
                {
                    LicenseCache = (Hashtable) objArray[1];
                }
            }
        }

        /// <summary>
        /// Limits which types the BinaryFormatter may create while reading license data.
        /// </summary>
        private sealed class LicenseCacheBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Accepts only mscorlib types: String, Object[], Hashtable, or a non-generic type
                // directly in System.Collections, with no further dot after that prefix and no
                // backtick. For example, System.Collections.ArrayList passes, while
                // System.Collections.Generic.List`1 throws SerializationException.
                bool isCoreLibrary = assemblyName != null && assemblyName.StartsWith("mscorlib", StringComparison.OrdinalIgnoreCase);
                bool isAllowedType = typeName == "System.String" || typeName == "System.Object[]" || typeName == "System.Collections.Hashtable"
                    || (typeName != null && typeName.StartsWith("System.Collections.") && typeName.IndexOf('`') < 0 && typeName.IndexOf('.', "System.Collections.".Length) < 0);
                if (!isCoreLibrary || !isAllowedType)
                {
                    throw new SerializationException("Unexpected type in license file: " + typeName);
                }
                return typeof(object).Assembly.GetType(typeName, true);
            }
        }

        protected abstract string LicXString();
        private string StripVersion(string typeName)
        {
            int num = typeName.IndexOf("Version=");
            if (num == -1)
            {
                return typeName;
            }
            int num2 = typeName.IndexOf(',', num + 1);
            if (num2 == -1)
            {
                num -= 2;
                return typeName.Substring(0, num);
            }
            num2 += 2;
            return typeName.Remove(num, num2 - num);
        }

        /// <summary>
        /// Opens the license location with WebClient, so both file and web URIs are read. All
        /// permissions are asserted for the read, and any exception leaves the result null.
        /// </summary>
        private static Stream OpenLicenseFile(Uri location)
        {
            Stream stream = null;
            new PermissionSet(PermissionState.Unrestricted).Assert();
            try
            {
                stream = new WebClient().OpenRead(location.ToString());
            }
            catch (Exception)
            {
            }
            finally
            {
                CodeAccessPermission.RevertAssert();
            }
            return stream;
        }

        /// <summary>
        /// Uses the same version-insensitive comparison as the lookup at the end of
        /// GetLicenseKeyFromResources.
        /// </summary>
        private bool ContainsLicenseFor(Type licensedType)
        {
            string strippedName = this.StripVersion(licensedType.AssemblyQualifiedName);
            foreach (object obj2 in LicenseCache.Keys)
            {
                string str3 = obj2 as string;
                if (str3 != null)
                {
                    str3 = this.StripVersion(str3);
                    if (str3.Equals(strippedName))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Throws LicenseException unless the host is the expected program or the license compiler
        /// lc. With checkEntryAssembly, the entry assembly name must equal expectedName exactly;
        /// otherwise the process file name must start with expectedName plus a dot. Both names are
        /// lowercased first, so expectedName must be lower case to match.
        /// </summary>
        internal static void ValidateExecutable(bool checkEntryAssembly, string expectedName, Type licensedType)
        {
            if (checkEntryAssembly)
            {
                string strA = Assembly.GetEntryAssembly().GetName().Name.ToLower();
                if ((strA == expectedName) || (strA == "lc"))
                {
                    return;
                }
            }
            else
            {
                string strB = GetProcessFile().Name.ToLower();
                if (strB.StartsWith(expectedName + ".") || (strB == "lc.exe"))
                {
                    return;
                }
            }
            throw new LicenseException(licensedType);
        }

        /// <summary>
        /// GetModuleHandle with a null name returns the process's own module, whose path is read
        /// into a 255-character buffer and lowercased.
        /// </summary>
        private static FileInfo GetProcessFile()
        {
            StringBuilder ret = new StringBuilder(0xff);
            IntPtr moduleName = GetModuleHandleSafe(IntPtr.Zero);
            if ((moduleName != IntPtr.Zero) && (GetModuleFileNameSafe(moduleName, ret, ret.Capacity) == 0))
            {
                throw new Exception("Unable to retrieve process file name.");
            }
            return new FileInfo(ret.ToString().ToLower());
        }

        /// <summary>
        /// A MissingMethodException from the Kernel32 call triggers the CoreDll version, so the
        /// same code runs where only CoreDll exists.
        /// </summary>
        private static IntPtr GetModuleHandleSafe(IntPtr moduleName)
        {
            try
            {
                return Kernel32GetModuleHandle(moduleName);
            }
            catch (MissingMethodException)
            {
                return CoreDllGetModuleHandle(moduleName);
            }
        }

        private static int GetModuleFileNameSafe(IntPtr module, StringBuilder fileName, int size)
        {
            try
            {
                return Kernel32GetModuleFileName(module, fileName, size);
            }
            catch (MissingMethodException)
            {
                return CoreDllGetModuleFileName(module, fileName, size);
            }
        }

        /// <summary>
        /// The type whose assembly-qualified name keys the saved license, both in the context and
        /// in the compiled license table.
        /// </summary>
        protected abstract Type GetLicenseClassType();
    }
}
