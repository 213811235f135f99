/*
 * Static helpers for files and folders: copying, moving, deleting, reading and writing, splitting
 * paths, and turning relative or mapped-drive paths into full ones. The path helpers getName,
 * cutName, getExtension and cutExtension all read a position from ModulString.lastInStr. Each
 * treats 0 as not found and otherwise uses the value as a 1-based position. copyFile and
 * createOrdner rely on cutName to find a parent folder. dateiKopieren and the folder commands
 * build on copyFile, renameFile and deleteFile; the folder commands report to an optional
 * ClassFortschritt and stop once its actAbbruch is set. Text can pass through ClassKodierung:
 * saveText calls crypt and loadText calls decrypt, both with the caller's password.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Management;
using System.Text.RegularExpressions;

namespace garmeTo
{
public static class ModulDatei
    {
    #region "Basisfunktionen"

    //----------------------------------------------------------------
    // Standardfunktionen
    //----------------------------------------------------------------
    public static void deleteFile(string file)
        {
        File.Delete(file);
        }

    public static bool existDatei(string file)
        {
        return File.Exists(file);
        }

    /// <summary>
    /// With überschreiben true, an existing target is made writable and deleted first, so a
    /// read-only target does not block the copy. With überschreiben false, File.Copy runs without
    /// its overwrite flag and throws IOException if the target exists. The target folder and any
    /// missing parents are created from the part before the last backslash.
    /// </summary>
    public static void copyFile(string von, string nach, bool überschreiben = true)
        {
        if (überschreiben)
            {
            if (existDatei(nach))
                {
                setSchreibschutz(nach, false);
                deleteFile(nach);
                }
            }
        //zielordner erstellen wenn nicht vorhanden
        createOrdner(cutName(nach, @"\"), true);

        //datei kopieren
        File.Copy(von, nach);
        }

    /// <summary>
    /// Replaces all of the file's attributes rather than toggling one flag, so a hidden or archive
    /// file ends up as just ReadOnly or just Normal.
    /// </summary>
    public static void setSchreibschutz(string datei, bool schreibschutz)
        {
        FileAttributes attributes;
        if (schreibschutz)
            {
            attributes = FileAttributes.ReadOnly;
            }
        else
            {
            attributes = FileAttributes.Normal;
            }
        File.SetAttributes(datei, attributes);
        }
    public static void renameFile(string von, string nach)
        {
        File.Move(von, nach);
        }

    /// <summary>
    /// Times are local (LastWriteTime, CreationTime). actVersion is the FileVersion from the
    /// version resource, which FileVersionInfo leaves null for files that have none. A missing file
    /// makes GetVersionInfo throw FileNotFoundException.
    /// </summary>
    public static ClassFileInfo getFileInfo(string datei)
        {
        FileInfo fi = new FileInfo(datei);
        FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(datei);

        return new ClassFileInfo
            {
            actÄnderungsDatum = fi.LastWriteTime,
            actLänge = fi.Length,
            actSchreibschutz = fi.IsReadOnly,
            actErstellungsDatum = fi.CreationTime,
            actVersion = fvi.FileVersion
            };
        }


    /// <summary>
    /// Copies only when needed and can keep the previous target as a backup. Example with
    /// nurFallsNeuer: source written at 10:00 and target at 10:05 gives 10:00 &lt;= 10:05, so
    /// nothing is copied; equal times also skip the copy. With Backup, the old target is renamed to
    /// target.bak, replacing any older .bak, so the later copyFile finds no target to delete.
    /// </summary>
    public static void dateiKopieren(string vonDatei, string nachDatei, bool nurFallsNeuer, bool Backup)
        {
        //wenn die quelldatei nicht existiert, wird nichts gemacht
        if (!(existDatei(vonDatei)))
            {
            return;
            }

        //prüfen ob die Datei verändert wurde
        bool VonDateiKopieren = true;
        if (nurFallsNeuer)
            {
            //wenn beide Dateien existieren, muss geprüft werden ob die eine neuer ist.
            if ((existDatei(nachDatei)))
                {
                ClassFileInfo actInfo1 = getFileInfo(vonDatei);
                ClassFileInfo actInfo2 = getFileInfo(nachDatei);
                if ((actInfo1.actÄnderungsDatum <= actInfo2.actÄnderungsDatum))
                    {
                    //die datei existiert in der zielsoftware und ist nicht älter als die Quelldatei
                    VonDateiKopieren = false;
                    }
                }
            }


        // Richtige Datei wird kopiert
        if (VonDateiKopieren)
            {
            string actBackupDatei;


            //******************************************
            //********* Backup ist aktiv **************
            //******************************************
            if (Backup)
                {
                if (existDatei(nachDatei))
                    {
                    //Backupdateien sind immer .BAK
                    actBackupDatei = nachDatei + ".bak";
                    if (actBackupDatei != nachDatei)
                        {
                        if ((existDatei(actBackupDatei)))
                            {
                            //bak darf keinen Schreibschutz oder ähnliches haben
                            //sonst kann mit ioFile.Delete nicht gelöscht werden
                            deleteFile(actBackupDatei);
                            }
                        //Datei nicht löschen, sondern in BAK umbenennen
                        renameFile(nachDatei, actBackupDatei);
                        }
                    }
                }

            copyFile(vonDatei, nachDatei, true);
            }
        }
    /// <summary>
    /// Returns the text after the last separator, or the whole string if there is none. Example: in
    /// C:\a\b.txt the last backslash is at position 5, and Substring(5) gives b.txt.
    /// </summary>
    public static string getName(string file, string trennzeichen = "\\")
        {
        int index = ModulString.lastInStr(file, trennzeichen);
        if (index == 0)
            {
            return file;
            }
        else
            {
            return file.Substring(index);
            }
        }
    /// <summary>
    /// Returns the text before the last separator; Substring(0, index - 1) drops the separator
    /// itself. Example: C:\a\b.txt gives C:\a, and a trailing separator is cut too, so C:\a\ also
    /// gives C:\a. Without a separator the input comes back unchanged.
    /// </summary>
    public static string cutName(string file, string trennzeichen = "\\")
        {
        int index = ModulString.lastInStr(file, trennzeichen);
        if (index != 0)
            {
            return file.Substring(0, index - 1);
            }
        else
            {
            return file;
            }
        }

    /// <summary>
    /// A dot that lies in a folder name rather than the file name yields "". For example,
    /// C:\x.y\file gives "" and C:\a\b.txt gives txt.
    /// </summary>
    public static string getExtension(string file)
        {
        //gibt die Dateierweiterung zurück (ohne Punkt)
        int index = ModulString.lastInStr(file, ".");
        if (index == 0)
            {
            return "";
            }
        else
            {
            string extension = file.Substring(index);
            // Only a backslash is checked, so with forward slashes a dot in a folder name still
            // yields the text after it.
            if (extension.Contains(@"\"))
                {
                return "";
                }
            else
                {
                return extension;
                }
            }
        }

    /// <summary>
    /// Cuts at the last dot anywhere in the string, without the backslash check that getExtension
    /// does. Example: C:\a\b.txt gives C:\a\b, but C:\x.y\file gives C:\x.
    /// </summary>
    public static string cutExtension(string file)
        {
        //gibt die Datei ohne die Dateierweiterung zurück (inkl Punkt)
        int index = ModulString.lastInStr(file, ".");
        if (index != 0)
            {
            return file.Substring(0, index - 1);
            }
        else
            {
            return file;
            }
        }

    /// <summary>
    /// Reads the whole file as text with StreamReader's default UTF-8 decoding, which also honours
    /// a byte order mark. Only a non-empty password sends the text through ClassKodierung.decrypt,
    /// the counterpart of crypt in saveText.
    /// </summary>
    public static string loadText(string pfad, string password = "")
        {
        string daten;
        using (StreamReader streamReader = new StreamReader(pfad))
            {
            daten = streamReader.ReadToEnd();
            }

        if (!(string.IsNullOrEmpty(password)))
            {
            var kodierung = new ClassKodierung();
            daten = kodierung.decrypt(daten, password);
            }

        return daten;
        }

    /// <summary>
    /// Reads the whole file into one array and rejects files larger than maxBytes before reading
    /// any byte. The default is 10240 * 1024 = 10,485,760 bytes. A file of exactly maxBytes is
    /// accepted, since only a greater length throws.
    /// </summary>
    public static byte[] loadBytes(string pfad, Encoding encoding = null, int maxBytes = 10240 * 1024)
        {
        if (maxBytes > int.MaxValue)
            throw new ArgumentOutOfRangeException("maxBytes", $"Die Maximalgröße der Datei darf nicht größer als {int.MaxValue} (int.MaxValue) sein.");

        byte[] daten;
        using (var fileInput = new FileStream(pfad, FileMode.Open, FileAccess.Read))
            {
            if (fileInput.Length > maxBytes)
                throw new ArgumentOutOfRangeException("pfad", $"Die Datei '{pfad}' ist größer als im Parameter '{nameof(maxBytes)}' erlaubt ({maxBytes} Byte).");
            using (BinaryReader binaryReader = new BinaryReader(fileInput, encoding ?? Encoding.Default))
                {
                // Int Cast sicher, wegen oberer Prüfung
                int bytes = (int)fileInput.Length;
                daten = binaryReader.ReadBytes(bytes);
                }
            }

        return daten;
        }

        /// <summary>
        /// Copies from the stream's current position to its end, one byte at a time. The stream is
        /// neither rewound nor closed, so the caller keeps ownership. FileMode.Create replaces any
        /// existing file.
        /// </summary>
        public static void saveStream(string pfad, System.IO.Stream stream) 
        {
            int value;
            using (var fileOutput = new FileStream(pfad, FileMode.Create, FileAccess.Write))
            {
                while ((value = stream.ReadByte()) != -1)
                {
                    fileOutput.WriteByte((byte)value);
                }
            }
        }
        /// <summary>
        /// FileMode.Create truncates an existing file, so the new bytes replace the old content
        /// completely. An empty password stores the text unencrypted. The bytes come from
        /// ModulString.stringToBytes with a null second argument, and loadText must decode what
        /// that produces.
        /// </summary>
        public static void saveText(string pfad, string daten, string password = "")
        {
            if (!(string.IsNullOrEmpty(password)))
            {
                var kodierung = new ClassKodierung();
                daten = kodierung.crypt(daten, password);
            }

            byte[] buffer;

            //Text als Stream in Datei wegschreiben
            buffer = ModulString.stringToBytes(daten, null);

            using (var fileStream = new FileStream(pfad, FileMode.Create, FileAccess.Write))
            {
                using (var binaryWriter = new BinaryWriter(fileStream))
                {
                    binaryWriter.Write(buffer);
                }
            }
        }

        #endregion

        #region "Ordnerbefehle"
        //----------------------------------------------------------------
        // Ordnerbefehle
        //----------------------------------------------------------------
        public static bool existOrdner(string ordner)
        {
            return Directory.Exists(ordner);
        }

        /// <summary>
        /// With inclVäter, the parent is ensured first by recursing through cutName until an
        /// existing folder is reached. An existing folder ends the call at once.
        /// </summary>
        public static void createOrdner(string ordner, bool inclVäter = false)
        {
            if (!existOrdner(ordner))
            {
                if (inclVäter)
                {
                    createOrdner(cutName(ordner, @"\"), true);
                }
                Directory.CreateDirectory(ordner);
            }
        }



        /// <summary>
        /// Resets the attributes of the folder and of every file and subfolder below it to Normal
        /// first, because a recursive Directory.Delete fails on read-only entries. A missing folder
        /// is ignored.
        /// </summary>
        public static void deleteOrdner(string ordner)
        {
            if (existOrdner(ordner))
            {
                DirectoryInfo d = new DirectoryInfo(ordner);

                d.Attributes = FileAttributes.Normal;

                foreach (var fsi in d.GetFileSystemInfos("*", SearchOption.AllDirectories))
                {
                    fsi.Attributes = FileAttributes.Normal;
                }
                Directory.Delete(ordner, true);
            }
        }

        /// <summary>
        /// Copies the matching files of one folder level, then recurses into every subfolder
        /// whether or not it holds matching files. Target names come from replacing von with nach
        /// anywhere in the path: with von C:\a and nach D:\b, C:\a\x.txt becomes D:\b\x.txt. Target
        /// folders are only created through copyFile, so a folder with no matching files gets no
        /// copy.
        /// </summary>
        public static void copyOrdner(string von, string nach, string searchPattern, bool inklUnterverzeichnisse, ClassFortschritt fortschritt = null)
        {
            int i = 0;
            string file;
            string[] list;

            list = Directory.GetFiles(von, searchPattern);
            //sobald abbruch auf true geht wird abgebrochen
            foreach (var datei in list)
            {
                if (fortschritt != null && fortschritt.actAbbruch)
                {
                    // Cancelling returns only from the current level. A parent keeps looping over
                    // its other subfolders, and each of them stops at its own first file check.
                    return;
                }
                if (fortschritt != null)
                {
                    // i counts from 0 before each copy, and the closing update reports list.Length
                    // of list.Length, so progress starts over for every folder level.
                    fortschritt.update(i++, list.Length, "Kopiere Datei: '" + getName(datei) + "'");
                }
                file = datei.Replace(von, nach);

                copyFile(datei, file, true);
            }
            if (fortschritt != null)
            {
                fortschritt.update(list.Length, list.Length, "");
            }
            if (inklUnterverzeichnisse)
            {
                foreach (var pfad in Directory.GetDirectories(von))
                {
                    copyOrdner(pfad, pfad.Replace(von, nach), searchPattern, true, fortschritt);
                }
            }
        }


        /// <summary>
        /// Files are moved one by one, then the source folder is deleted at the end, but only when
        /// nothing is left in it: files that did not match searchPattern, subfolders when
        /// inklUnterverzeichnisse is false, and files left by a cancel stay where they are.
        /// </summary>
        public static void moveOrdner(string von, string nach, string searchPattern, bool inklUnterverzeichnisse, ClassFortschritt fortschritt = null)
        {
            int i = 0;
            String file;
            string[] list;

            list = Directory.GetFiles(von, searchPattern);

            //Zielordner auf jeden Fall erstellen
            if (!(existOrdner(nach)))
            {
                // Runs even when no file matches, so the target folder exists after every call
                // that gets this far.
                createOrdner(nach, false);
            }

            //sobald abbruch auf true geht wird abgebrochen
            foreach (var datei in list)
            {
                if (fortschritt != null && fortschritt.actAbbruch)
                {
                    return;
                }
                if (fortschritt != null)
                {
                    fortschritt.update(i++, list.Length, "Verschiebe Datei: '" + getName(datei) + "'");
                }
                file = datei.Replace(von, nach);

                // File.Move throws IOException if the target file already exists, and the source
                // file then stays where it is.
                renameFile(datei, file);
            }

            if (fortschritt != null)
            {
                fortschritt.update(list.Length, list.Length, "");
            }

            if (inklUnterverzeichnisse)
            {
                foreach (var pfad in Directory.GetDirectories(von))
                {
                    moveOrdner(pfad, pfad.Replace(von, nach), searchPattern, true, fortschritt);
                }
            }

            // der Ursprungsordner wird anschließend gelöscht, wenn nichts mehr darin liegt
            if (Directory.GetFileSystemEntries(von).Length == 0)
            {
                deleteOrdner(von);
            }
        }


        /// <summary>
        /// Moves the whole tree in one call, including files that match no pattern. Directory.Move
        /// throws if nach already exists and cannot move across volumes.
        /// </summary>
        public static void moveOrdner(string von, string nach)
        {
            //verschiebt ohne prüfung ALLES  also FÖ UND UNTERORDNER
            Directory.Move(von, nach);
        }



        /// <summary>
        /// An empty or null pattern deletes nothing, so a missing pattern never means all files.
        /// deleteFile throws on a read-only file, and that exception ends the whole run.
        /// </summary>
        public static void deleteFiles(string pfad, string searchPattern, bool inklUnterverzeichnisse, ClassFortschritt fortschritt = null)
        {
            //löscht die Dateien in Searchpattern
            int i = 0;
            if (string.IsNullOrEmpty(searchPattern))
            {
                return;
            }

            string[] dateien = Directory.GetFiles(pfad, searchPattern, SearchOption.TopDirectoryOnly);
            //sobald abbruch auf true geht wird abgebrochen
            foreach (var datei in dateien)
            {
                if (fortschritt != null && fortschritt.actAbbruch)
                {
                    return;
                }
                if (fortschritt != null)
                {
                    fortschritt.update(i++, dateien.Length, "Lösche Datei: '" + getName(datei) + "'");
                }
                deleteFile(datei);
            }
            if (fortschritt != null)
            {
                fortschritt.update(dateien.Length, dateien.Length, "");
            }

            if (inklUnterverzeichnisse)
            {
                foreach (var pfad2 in Directory.GetDirectories(pfad))
                {
                    deleteFiles(pfad2, searchPattern, true, fortschritt);

                    //ordner bleiben immer erhalten. Denn im Searchpattern kann ein Ordner stehen
                }
            }
        }


        #endregion

        #region "Pfad und Ordnerfunktionen"

        /// <summary>
        /// True for a drive prefix such as C: at the start, or for two backslashes followed by a
        /// letter, digit or underscore anywhere in the text, as in \\server\share; the ^ applies
        /// only to the first alternative. A path like \daten counts as relative.
        /// </summary>
        public static bool istAbsoluterPfad(string pfad)
        {
            return Regex.IsMatch(pfad, @"^([a-zA-Z]:)|(\\\\\w)");
        }


        /// <summary>
        /// Joins relative paths to root, or to ModulSystem.InstallPfad() when root is empty, then
        /// the Uri round trip resolves . and .. segments. Example: \daten\..\a.txt with root
        /// C:\prog becomes daten\..\a.txt, then C:\prog\daten\..\a.txt, then C:\prog\a.txt.
        /// </summary>
        public static string relPathToAbsPath(string relPfad, string root = "")
        {
            if (string.IsNullOrEmpty(relPfad))
            {
                return "";
            }

            if (!(istAbsoluterPfad(relPfad)))
            {
                // wenn rel mit "\" anfangt wird er entfernt da es ansolut werden soll
                if (relPfad.StartsWith("\\"))
                {
                    relPfad = relPfad.Remove(0, 1);
                }

                if (string.IsNullOrEmpty(root))
                {
                    root = ModulSystem.InstallPfad();
                }

                relPfad = Path.Combine(root, relPfad);
            }

            // new Uri throws UriFormatException if the combined path is still not absolute, for
            // example when root itself is relative.
            Uri uri = new Uri(relPfad);

            relPfad = uri.LocalPath;

            return relPfad;
        }


        /// <summary>
        /// Looks up the mapped network connections through WMI and rewrites the path for the first
        /// connection whose LocalName starts with the same character as pfad. Example: LocalName Z:
        /// with RemotePath \\srv\share turns Z:\a\b.txt into \\srv\share\a\b.txt. Both the
        /// character comparison and Replace are case-sensitive, so z:\a matches no Z: connection.
        /// Without a match the path is returned unchanged.
        /// </summary>
        public static string localPathToUNCPath(string pfad)
        {
            // abbbruch falls der pfad leer ist oder unc verwendet wird (im 'if' mit enthält den String "\\" am anfang)
            if (pfad == "" || pfad.StartsWith(@"\\"))
            {
                return pfad;
            }

            var searcher = new ManagementClass(@"Win32_NetworkConnection");
            foreach (var item in searcher.GetInstances())
            {
                var localName = ModulDatentypen.nzStr(item.GetPropertyValue("LocalName"));
                if (localName != "")
                {
                    if (localName[0] == pfad[0])
                    {
                        return pfad.Replace(localName, ModulDatentypen.nzStr(item.GetPropertyValue("RemotePath")));
                    }
                }
            }
            return pfad;
        }
        #endregion
    }
}
