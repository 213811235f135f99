/*
 * Stores uploaded documents as password-protected ZIP files in the data folder's archive directory
 * and reads them back. saveDocuEx checks the write right, reuses or creates the record's stored
 * password and relative path, turns that password into the ZIP password with getZIPPassword,
 * writes the file through insertDokumentStream and then fills and saves the document record.
 * getDocumentEx loads the record and checks the read right, and doGetDocument opens the file with
 * the same password derivation, can shrink images to a maximum width and sets the MIME type.
 * Saving and reading both pass the stored password through getZIPPassword with
 * typFileCryption.brimeVex, so the two paths must change together or archived files can no longer
 * be opened.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace garmeTo
{
    /// <summary>
    /// Modul für Dokumentverarbeitung (mit Zugriff auf einen brimeVex) auf Serverseite(API)
    /// </summary>
    public static class ModulDocument
    {
        /// <summary>
        /// Typen der Dateienkryptographie
        /// </summary>
        public enum typFileCryption
        {
            /// <summary>
            /// sha512-Hash aus IDDocu und Kennwort
            /// </summary>
            standard = 0,

            /// <summary>
            /// für brimeVex Dokumente (umgewandeltes Kennwort)
            /// </summary>
            brimeVex = 1
        }

        /// <summary>
        /// speichert ein Dokument im Archiv-Ordner und legt den Dokument-Datensatz an bzw. ändert ihn
        /// </summary>
        /// <param name="IDAdresse">bei der die Doku angelegt werden soll</param>
        /// <param name="IDDocu">leer für ein neues Dokument</param>
        /// <param name="typ">Dokumenttyp</param>
        public static ClassDbRecord saveDocuEx(ClassUser user, string IDAdresse, string bezugIDObjekt, string bezugIDInstanz, string info, Stream stream, string orgDatei, DateTime changeDate, string IDDocu, int dx, int dy, int orientation, string typ, Dictionary<string, object> zusatzFelder = null)
        {
            ClassObject objekt = user.actDatenordner.getObject(ClassObject.IDObjektDokumente, true);
            if (objekt.actProperties == null)
                objekt.actProperties = objekt.getProperties(user);  // Da das Doku-Objekt dynamische Spalten hat lass in dieser Funktion die Liste neu aufbauen, wenn sie noch nicht vorhanden ist

            // For a new document IDDocu is still empty at this point, because the GUID is only
            // assigned further down.
            if (!ModulRight.checkRecht(user, objekt.actID, IDDocu, ClassRight.typRechteTyp.write))
                throw new InvalidOperationException("Sie besitzen nicht die notwendigen Rechte, um das Dokument einzufügen bzw. zu ändern!");

            string archivOrdner = user.actDatenordner.actDokuOrdner;
            if (!ModulDatei.existOrdner(archivOrdner))
                throw new InvalidOperationException("Ungültiger Archiv-Ordner '" + archivOrdner + "'");

            // One timestamp is shared by datum and KundenportalGelesenAm, so both fields get
            // exactly the same value.
            DateTime changed = DateTime.Now;
            bool neuerEintrag = String.IsNullOrEmpty(IDDocu);
            ClassDbRecord record;
            string password;
            string datenInfo;
            // An existing document keeps its stored password and datenInfo, so the new content is
            // written to the same archive path with the same key.
            if (!neuerEintrag)
            {
                record = user.actDatenordner.actDb.loadRecord(objekt.actDbSource, IDDocu, "*");
                password = ModulDatentypen.nzStr(record.getValue("password"));
                datenInfo = ModulDatentypen.nzStr(record.getValue("datenInfo"));
            }
            else
            {
                // A new document gets one GUID as its ID and a second GUID as its raw password,
                // which is what the record stores.
                IDDocu = ModulSystem.newGUID();
                password = ModulSystem.newGUID();
                datenInfo = getNewRelPfad();

                record = new ClassDbRecord();
                record.setValue("system_id", IDDocu);
                record.setValue("system_idobject", objekt.actID);
                record.setValue("password", password);
                record.setValue("datenInfo", datenInfo);

                // A missing or empty option counts as 0 months; a value of 6, for example, sets
                // system_ArchivDatum to six months after today, while 0 or less leaves it unset.
                object archivMonate = ModulImport.getOption(user.actDatenordner.actDb, "System", "documentsInArchiveMonths", 0, "");
                int monate;
                if (ModulDatentypen.isNull(archivMonate, ModulDatentypen.dbFeldTyp.typText))
                    monate = 0;
                else
                    monate = ModulDatentypen.nzInt(archivMonate);

                if (monate > 0)
                    record.setValue("system_ArchivDatum", DateTime.Today.AddMonths(monate));
            }

            // From here on password holds the derived ZIP key; the record keeps the raw value set
            // above.
            password = getZIPPassword(IDDocu, password, typFileCryption.brimeVex);

            long fileLength = stream.Length;
            insertDokumentStream(archivOrdner, datenInfo, orgDatei, stream, password);

            record.setValue("datum", changed);
            record.setValue("statusDatum", changeDate);
            record.setValue("orgFilename", orgDatei);
            record.setValue("IDAdresse", IDAdresse);
            record.setValue("bezugIDObjekt", bezugIDObjekt);
            record.setValue("bezugIDInstanz", bezugIDInstanz);
            // The size is stored in thousands of bytes, e.g. a 2500-byte stream is saved as 2.5.
            record.setValue("DateiGröße", fileLength / 1000f);
            record.setValue("dx", dx);
            record.setValue("dy", dy);
            record.setValue("orientation", orientation);
            record.setValue("typ", typ);
            // A customer portal user's own upload is marked as already read by them.
            if (user.istKundenportalBenutzer()) record.setValue("KundenportalGelesenAm", changed);
            // Extra fields are applied after the standard fields, so they can override those; info
            // and the reference fields below are set afterwards and win over them.
            if (zusatzFelder != null)
            {
                foreach (string feldname in zusatzFelder.Keys)
                {
                    record.setValue(feldname, zusatzFelder[feldname]);
                }
            }

            // Without an info text the original file name is used as the description.
            if (String.IsNullOrEmpty(info))
                info = orgDatei;

            record.setValue("info", info);

            //  speziell wenn man ein Doku einem Schaden (oder Vertrag) zuordnet sollte man das entsprechende Felder belegen
            if (!string.IsNullOrEmpty(bezugIDObjekt))
            {
                // The object's root source decides which dedicated key gets the instance ID: a
                // document tied to a damage, for example, gets IDSchaden = bezugIDInstanz, and the
                // generic reference fields are cleared so the link is held in one place only.
                var objektBezug = user.actDatenordner.getObject(bezugIDObjekt, true);
                if (objektBezug != null)
                {
                    string bezugFeldname;
                    switch (objektBezug.getRootSource().actID)
                    {
                        case ClassObject.IDObjektVerträge:
                            bezugFeldname = "IDVertrag";
                            break;
                        case ClassObject.IDObjektSchäden:
                            bezugFeldname = "IDSchaden";
                            break;
                        case ClassObject.IDObjektAufgabenTermine:
                            bezugFeldname = "IDAufgabeTermin";
                            break;
                        default:
                            bezugFeldname = "";
                            break;
                    }

                    if (!string.IsNullOrEmpty(bezugFeldname))
                    {
                        record.setValue(bezugFeldname, bezugIDInstanz);
                        record.setValue("bezugIDObjekt", "");
                        record.setValue("bezugIDInstanz", "");
                    }
                }
            }

            // neuerEintrag tells saveRecord whether to insert the record or update the existing
            // one.
            ModulData.saveRecord(user, objekt, record, neuerEintrag, "");

            return record;
        }

        /// <summary>
        /// relativer Pfad einer neuen Dokumentdatei: Unterordner aus Jahr und (zweistelliger) Kalenderwoche, darin eine neue GUID als ZIP-Datei
        /// </summary>
        public static string getNewRelPfad()
        {
            // The week number follows the current culture's calendar rule and first day of week
            // and is padded to two digits, so week 7 becomes "07" after the four-digit year.
            System.Globalization.DateTimeFormatInfo dtFormat = System.Globalization.DateTimeFormatInfo.CurrentInfo;
            string KW = System.Convert.ToString(dtFormat.Calendar.GetWeekOfYear(DateTime.Today, dtFormat.CalendarWeekRule, dtFormat.FirstDayOfWeek));
            if (KW.Length == 1) KW = "0" + KW;
            string relOrdner = System.Convert.ToString(DateTime.Today.Year) + KW;

            string guid = ModulSystem.newGUID();
            // The result is relative to the archive folder and is what gets stored in datenInfo.
            return relOrdner + "\\" + guid + ".zip";
        }

        /// <summary>
        /// speichert einen Datei-Stream als ZIP-Datei mit Kennwort im Dokument-Ordner
        /// ACHTUNG: Der Dokument-Datensatz wird NICHT in der Datenbank gespeichert!
        /// </summary>
        /// <param name="archivOrdner">Basis-Archivordners (zB D:\Archiv\)</param>
        /// <param name="relPath">relativer Pfad zum aktuellen Archiv</param>
        /// <param name="orgDatei">Dateiname des Dokuments innerhalb der ZIP-Datei</param>
        /// <param name="memStream">Stream des Dokuments.</param>
        /// <param name="kennwort">Kennwort der ZIP-Datei</param>
        public static void insertDokumentStream(string archivOrdner, string relPath, string orgDatei, Stream memStream, string kennwort)
        {
            // The existing file is removed first because an updated document is written to the
            // same path again.
            string completeRelPath = archivOrdner + "\\" + relPath;
            if (ModulDatei.existDatei(completeRelPath))
                ModulDatei.deleteFile(completeRelPath); // wenn überschrieben wird: vorhandene Datei löschen
            // The target folder is created before zipping, since a new week folder may not exist
            // yet.
            ModulDatei.createOrdner(ModulDatei.cutName(completeRelPath, "\\"), true);
            ModulZip.zipFromStream(memStream, completeRelPath, kennwort, orgDatei);
        }

        /// <summary>
        /// gibt entschlüsseltes Dokument zurück
        /// </summary>
        public static Stream getDocumentEx(ClassUser benutzer, string IDDocument, int maxDx)
        {
            var objektDoku = benutzer.actDatenordner.getObject(ClassObject.IDObjektDokumente, true);
            ClassDbRecord dokuZeile = benutzer.actDatenordner.actDb.loadRecord(objektDoku.actDbSource, IDDocument, "*");
            // A missing record yields null instead of an exception; the caller has to handle that
            // case.
            if (dokuZeile == null)
                return null;

            // The read right is checked on the loaded record before any file is opened.
            ModulRight.checkDatensatzRecht(benutzer, dokuZeile, ClassRight.typRechteTyp.read, true);
            return doGetDocument(benutzer, dokuZeile, maxDx);
        }

        /// <summary>
        /// gibt die entsprechende unverschlüsselte / Zeile von Archiven entschlüsselte Datei zurück
        /// </summary>
        /// <param name="dokuZeile">
        /// relevante / benötigte Felder: system_id, datenInfo, orgFileName, password</param>
        /// <param name="maxDx">maximale Bildbreite wenn skaliert ausgegeben werden soll</param>
        public static Stream doGetDocument(ClassUser benutzer, ClassDbRecord dokuZeile, int maxDx)
        {
            string archivOrdner, currentOrdner = null;
            string currentArchivPath;
            string localPassword = null;
            string dateiName = null;
            string IDDocu = ModulDatentypen.nzStr(dokuZeile.getValue("system_id"));
            string orgFileName = ModulDatentypen.nzStr(dokuZeile.getValue("orgFileName"));
            string datenInfo = ModulDatentypen.nzStr(dokuZeile.getValue("datenInfo"));

            archivOrdner = benutzer.actDatenordner.actDokuOrdner;
            if (!ModulDatei.existOrdner(archivOrdner))
                throw new InvalidOperationException("Ungültiger Archiv-Ordner '" + archivOrdner + "'");

            currentOrdner = archivOrdner;
            currentArchivPath = currentOrdner + "\\" + datenInfo;
            // The ZIP password is derived exactly as in saveDocuEx, so a change there has to be
            // repeated here.
            localPassword = ModulDatentypen.nzStr(dokuZeile.getValue("password"));
            localPassword = getZIPPassword(IDDocu, localPassword, typFileCryption.brimeVex);
            Stream output;
            // Only ".zip" entries are unpacked, and unzipToStream reports the name of the file
            // inside the archive through dateiName; any other entry is opened directly as a plain
            // file.
            if (ModulDatei.getExtension(datenInfo).ToLower() == "zip")
                output = ModulZip.unzipToStream(currentArchivPath, localPassword, ref dateiName);
            else
            {
                output = new FileStream(currentArchivPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                dateiName = datenInfo;    // die Datei wurde nicht in ein ZIP-Datei platziert
            }

            // Scaling happens only for image extensions and only when the image is wider than
            // maxDx; a maxDx of 0 returns the file unchanged.
            if ((maxDx > 0) && istBild(dateiName))
            {
                Image img = Image.FromStream(output);
                if (img.Width > maxDx)
                {
                    // The height keeps the aspect ratio: 4000x3000 with maxDx 800 gives 800x600.
                    // The long cast keeps maxDx * Height from overflowing int.
                    Bitmap resized = new Bitmap(img, new Size(maxDx, (int)((long)maxDx * img.Height / img.Width)));
                    // Image properties such as EXIF data are copied to the smaller bitmap one at a
                    // time, so a property that cannot be set does not stop the rest.
                    foreach (PropertyItem item in img.PropertyItems)
                    {
                        try
                        {
                            resized.SetPropertyItem(item);
                        }
                        catch (NotSupportedException)
                        {
                            // libgdiplus (Mono) setzt keine Bild-Eigenschaften: das verkleinerte Bild bleibt dann ohne sie
                        }
                    }
                    // The source stream is replaced by a MemoryStream holding the resized image,
                    // encoded in the format that matches the file extension.
                    output.Dispose();
                    output = new MemoryStream();
                    resized.Save(output, getImageFormat(ModulDatei.getExtension(dateiName)));
                    resized.Dispose();
                }
                img.Dispose();
                // Image.FromStream has moved the position, so it is reset even when no resizing
                // took place, letting the caller read from the start.
                output.Position = 0;
            }

            //  orgFilename liefert z.B. "Angebot.doc", in datenInfo steht aber z.B. "c3e45fbedfa94426996f4e4731f4071b.zip"
            //  leider gibt es auch alte Archiv-Einträge in der Datenbank, bei denen orgFilename leer ist,
            //  dann wird der Dateiname aus dem Archiv mitgesendet
            if (string.IsNullOrEmpty(Path.GetExtension(orgFileName)))
            {
                orgFileName = dateiName;
            }
            // The MIME type is set from the final name and the final length, which means after any
            // resizing.
            ModulServerInterfaceHtml.setMimeType(orgFileName, output.Length);
            return output;
        }

        /// <summary>
        /// Maps an extension given without a dot to a GDI+ image format; the labels are lowercase,
        /// and any unlisted extension is saved as JPEG.
        /// </summary>
        public static ImageFormat getImageFormat(string endung)
        {
            switch (endung)
            {
                case "bmp":
                    return ImageFormat.Bmp;
                case "emf":
                    return ImageFormat.Emf;
                case "exif":
                    return ImageFormat.Exif;
                case "gif":
                    return ImageFormat.Gif;
                case "ico":
                    return ImageFormat.Icon;
                case "jpg":
                case "jpe":
                case "jpeg":
                    return ImageFormat.Jpeg;
                case "png":
                    return ImageFormat.Png;
                case "tif":
                case "tiff":
                    return ImageFormat.Tiff;
                case "wmf":
                    return ImageFormat.Wmf;
                default:
                    return ImageFormat.Jpeg;
            }
        }

        /// <summary>
        /// Only these raster extensions count as images for scaling, so emf and wmf files are
        /// always passed through unchanged; the match is case-sensitive.
        /// </summary>
        public static bool istBild(string datei)
        {
            switch (ModulDatei.getExtension(datei))
            {
                case "png":
                case "jpg":
                case "jpe":
                case "bmp":
                case "tif":
                case "gif":
                case "ico":
                case "jpeg":
                case "tiff":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// With brimeVex the key depends only on the stored password, through konvertString; with
        /// standard it is a SHA-512 hash of IDDocu followed by the password, so one password gives
        /// a different key for each document.
        /// </summary>
        public static string getZIPPassword(string IDDocu, string localPassword, ModulDocument.typFileCryption IDFileCryption)
        {
            if (IDFileCryption == ModulDocument.typFileCryption.brimeVex)
                return ModulString.konvertString(localPassword);
            else
                return ModulString.sha512HashBerechnen(IDDocu + localPassword);
        }
    }
}
