-- Init-Datenbank aBDatabaseInit.db des garmeTo-Services
--
-- Aus diesem Skript erstellt der Build (initdb.py) die verschlüsselte Init-Datenbank neben dem Service.
-- Sie enthält die selbstbeschreibenden Metadaten (apiobjects/apiproperties), aus denen ClassDbUpdate die
-- Tabellen eines Datenordners erzeugt, sowie die Datensätze, die ein neuer Datenordner mitbringt
-- (Gruppen, Rechte, Vorlagen). Ein neuer Datenordner ist eine Kopie dieser Datenbank
-- (ModulDatenordner.datenordnerAnlegen).
--
-- Die Tabellen sind so angelegt, wie ClassDbUpdate.updateTabelle sie aus den Eigenschaften erzeugt (Text
-- nvarchar(field_size), Memo nvarchar, Ganzzahl int, Dezimalzahl float, Datum datetime, Ja/Nein bit NOT NULL
-- DEFAULT ((0))), damit ein kopierter Datenordner sofort vollständig ist. version_database ist leer: beim ersten
-- Laden eines Objekts gleicht ClassDbUpdate die Tabelle mit den Eigenschaften ab und legt die Indizes an.
--
-- Datentypen (ModulDatentypen.dbFeldTyp): 1 Text, 2 Ganzzahl, 3 Dezimalzahl, 4 Datum, 5 Ja/Nein,
-- 6 Memo, 9 Datum/Uhrzeit.  Datensatztypen (ModulDatenbank.RecordTyp): 1 System, 3 Initial.

-- Info: Version der Metadaten (garmeToVersion), id_data und idapplication setzt datenordnerAnlegen;
-- die Zeile wird über id gelesen, von ModulImport.getApiVersion über system_id
CREATE TABLE info(id nvarchar(50) NOT NULL, system_id nvarchar(50), id_data nvarchar(50), idapplication nvarchar(50),
  master_database bit NOT NULL DEFAULT ((0)), garmeToVersion datetime, PRIMARY KEY ([id] ASC));
INSERT INTO info(id, system_id, master_database, garmeToVersion) VALUES ('1', '1', 1, '2025-01-01 00:00:00');

-- Objekte (Objekt "objects")
CREATE TABLE apiobjects(system_id nvarchar(50) NOT NULL, system_changes nvarchar,
  system_idobject nvarchar(50), system_created_at datetime, system_created_iduser nvarchar(50),
  system_last_change_at datetime, system_last_change_IDUser nvarchar(50), system_delete_at datetime,
  system_ArchivDatum datetime, system_recordTyp int,
  name nvarchar(255), table_name nvarchar(255), basicIDobject nvarchar(50), is_group bit NOT NULL DEFAULT ((0)),
  no_adress_filter bit NOT NULL DEFAULT ((0)), no_user_filter bit NOT NULL DEFAULT ((0)), order_by nvarchar(255),
  group_field nvarchar(255), address_field nvarchar(255), parent_field nvarchar(255), image_index nvarchar(50),
  selection nvarchar, version_object datetime, version_database datetime, groupRead nvarchar(50),
  groupWrite nvarchar(50), syncField nvarchar(255), form_order nvarchar, IDapplication nvarchar(50),
  PRIMARY KEY ([system_id] ASC));

-- Eigenschaften (Objekt "properties")
CREATE TABLE apiproperties(system_id nvarchar(50) NOT NULL, system_changes nvarchar,
  system_idobject nvarchar(50), system_created_at datetime, system_created_iduser nvarchar(50),
  system_last_change_at datetime, system_last_change_IDUser nvarchar(50), system_delete_at datetime,
  system_ArchivDatum datetime, system_recordTyp int,
  idObject nvarchar(50), name nvarchar(255), bound_on nvarchar(255), sort int, datatype_database int,
  datatype_user int, field_size int, format nvarchar(50), idSub_Object nvarchar(50), objektFeld nvarchar(255),
  hide_relation bit NOT NULL DEFAULT ((0)), show_in_brief_info bit NOT NULL DEFAULT ((0)),
  showInList bit NOT NULL DEFAULT ((0)), hideInForm bit NOT NULL DEFAULT ((0)),
  istIndiziert bit NOT NULL DEFAULT ((0)), id_auto_value nvarchar(50), groupRead nvarchar(50),
  groupWrite nvarchar(50), is_compare_field int, istEchteRelation bit NOT NULL DEFAULT ((0)),
  relation_selection nvarchar, relationPriority int, show_derivation bit NOT NULL DEFAULT ((0)),
  segment nvarchar(255), listValues nvarchar, default_value nvarchar(255), IDapplication nvarchar(50),
  PRIMARY KEY ([system_id] ASC));

-- Benutzer und Gruppen (Objekte "users" und "groups")
CREATE TABLE apigroups(system_id nvarchar(50) NOT NULL, system_changes nvarchar,
  system_idobject nvarchar(50), system_created_at datetime, system_created_iduser nvarchar(50),
  system_last_change_at datetime, system_last_change_IDUser nvarchar(50), system_delete_at datetime,
  system_ArchivDatum datetime, system_recordTyp int,
  name nvarchar(255), IDparent_user_group nvarchar(50),
  email nvarchar(255), password nvarchar(255), salt nvarchar(50), status int, statusDate datetime,
  failedLoginCount int, failedLoginAt datetime, oneTimeKey nvarchar(50), oneTimeType nvarchar(50),
  oneTimeDate datetime, IDAdresse nvarchar(50), multiSession bit NOT NULL DEFAULT ((0)),
  touchVollversion bit NOT NULL DEFAULT ((0)), useAdressFilter bit NOT NULL DEFAULT ((0)),
  kundenportalBenutzerAnlegenSperren bit NOT NULL DEFAULT ((0)), keinBenutzerFilter bit NOT NULL DEFAULT ((0)),
  showRecordsWithoutUser bit NOT NULL DEFAULT ((0)),
  PRIMARY KEY ([system_id] ASC));

-- Eigenschaftsrechte (Objekt "propertyRights")
CREATE TABLE apipropertyrights(system_id nvarchar(50) NOT NULL, system_changes nvarchar,
  system_idobject nvarchar(50), system_created_at datetime, system_created_iduser nvarchar(50),
  system_last_change_at datetime, system_last_change_IDUser nvarchar(50), system_delete_at datetime,
  system_ArchivDatum datetime, system_recordTyp int,
  idGroup nvarchar(50), idObject nvarchar(50), IDProperty nvarchar(50), rightRead int, rightWrite int,
  rightDelete int, info nvarchar(255),
  PRIMARY KEY ([system_id] ASC));

-- Vorlagen für E-Mails und Textbausteine (Objekt "vorlagen")
CREATE TABLE apivorlagen(system_id nvarchar(50) NOT NULL, system_changes nvarchar,
  system_idobject nvarchar(50), system_created_at datetime, system_created_iduser nvarchar(50),
  system_last_change_at datetime, system_last_change_IDUser nvarchar(50), system_delete_at datetime,
  system_ArchivDatum datetime, system_recordTyp int,
  name nvarchar(255), text nvarchar,
  PRIMARY KEY ([system_id] ASC));

-- Einstellungen (Objekte "preferencesGlobal", "preferencesUsers", "preferencesAdmins", "preferencesSystem", "preferencesApplication", "preferencesPropertyDescription")
CREATE TABLE apipreferences(system_id nvarchar(50) NOT NULL, system_changes nvarchar,
  system_idobject nvarchar(50), system_created_at datetime, system_created_iduser nvarchar(50),
  system_last_change_at datetime, system_last_change_IDUser nvarchar(50), system_delete_at datetime,
  system_ArchivDatum datetime,
  propID nvarchar(255), value nvarchar, datatype int, IDAgentur nvarchar(50), IDUser nvarchar(50),
  PRIMARY KEY ([system_id] ASC));

-- Gruppenmitglieder (Objekt "groupMembers")
CREATE TABLE apigroupmembers(system_id nvarchar(50) NOT NULL, system_changes nvarchar,
  system_idobject nvarchar(50), system_created_at datetime, system_created_iduser nvarchar(50),
  system_last_change_at datetime, system_last_change_IDUser nvarchar(50), system_delete_at datetime,
  system_ArchivDatum datetime, system_recordTyp int,
  IDGroup nvarchar(50), IDMember nvarchar(50),
  PRIMARY KEY ([system_id] ASC));

-- Geräte (Objekt "devices")
CREATE TABLE apidevices(system_id nvarchar(50) NOT NULL, system_changes nvarchar,
  system_idobject nvarchar(50), system_created_at datetime, system_created_iduser nvarchar(50),
  system_last_change_at datetime, system_last_change_IDUser nvarchar(50), system_delete_at datetime,
  system_ArchivDatum datetime,
  IDUser nvarchar(50), IDDevice nvarchar(255), info nvarchar(255), countLogins int, lastLogin datetime,
  IPAdress nvarchar(50), istVerifiziert bit NOT NULL DEFAULT ((0)), subscription nvarchar,
  PRIMARY KEY ([system_id] ASC));

-- Objektrechte (Objekt "objectRights")
CREATE TABLE apiobjectrights(system_id nvarchar(50) NOT NULL, system_changes nvarchar,
  system_idobject nvarchar(50), system_created_at datetime, system_created_iduser nvarchar(50),
  system_last_change_at datetime, system_last_change_IDUser nvarchar(50), system_delete_at datetime,
  system_ArchivDatum datetime, system_recordTyp int,
  idGroup nvarchar(50), idObject nvarchar(50), rightRead int, rightWrite int, rightDelete int, selection nvarchar,
  selectionField nvarchar(255), selectionComparer int, selectionValues nvarchar, info nvarchar(255),
  PRIMARY KEY ([system_id] ASC));

-- Anmeldungen an der WebApp (Objekt "5bac8c1a-4169-4fbd-add2-918dfde8e802")
CREATE TABLE user_logins(system_id nvarchar(50) NOT NULL, system_changes nvarchar,
  system_idobject nvarchar(50), system_created_at datetime, system_created_iduser nvarchar(50),
  system_last_change_at datetime, system_last_change_IDUser nvarchar(50), system_delete_at datetime,
  system_ArchivDatum datetime,
  IDBenutzer nvarchar(50), Datum datetime, WebApp bit NOT NULL DEFAULT ((0)), vonUhrzeit datetime, bisUhrzeit datetime,
  PRIMARY KEY ([system_id] ASC));

-- Adressen (Objekt "-6" mit Agenturen, Mitarbeitern, Kunden und Interessenten); system_IDUserGroupOwner ist die
-- Besitzerliste des Datensatzes, nach der ModulRechtebrimeVex Benutzer mit Besitzerfilter (keinBenutzerFilter=0) filtert
CREATE TABLE data_adressen(system_id nvarchar(50) NOT NULL, system_changes nvarchar,
  system_idobject nvarchar(50), system_created_at datetime, system_created_iduser nvarchar(50),
  system_last_change_at datetime, system_last_change_IDUser nvarchar(50), system_delete_at datetime,
  system_ArchivDatum datetime, system_IDUserGroupOwner nvarchar(50),
  anrede nvarchar(50), vorname nvarchar(255), name nvarchar(255), zusatz1 nvarchar(255), straße nvarchar(255),
  plz nvarchar(50), ort nvarchar(255), land nvarchar(255), telefon1 nvarchar(255), eMail nvarchar(255),
  emailfirma nvarchar(255), ansprechpartner nvarchar(255), briefanrede nvarchar(255), Kundennummer nvarchar(50),
  IDAgentur nvarchar(50), IDHauptadresse nvarchar(50), showInParentPortal bit NOT NULL DEFAULT ((0)),
  webUser nvarchar(255), webNachrichtenErlaubt bit NOT NULL DEFAULT ((0)), touchstandard bit NOT NULL DEFAULT ((0)),
  KontaktDurch nvarchar(255), ErstkontaktAm datetime, hostingAdminPassword nvarchar(255),
  system_portalGesperrtAm datetime, system_last_change_info nvarchar(255),
  PRIMARY KEY ([system_id] ASC));

-- Dokumente (Objekt "-8"; system_IDUserGroupOwner wie bei den Adressen)
CREATE TABLE data_dokumente(system_id nvarchar(50) NOT NULL, system_changes nvarchar,
  system_idobject nvarchar(50), system_created_at datetime, system_created_iduser nvarchar(50),
  system_last_change_at datetime, system_last_change_IDUser nvarchar(50), system_delete_at datetime,
  system_ArchivDatum datetime, system_IDUserGroupOwner nvarchar(50),
  datum datetime, info nvarchar(255), typ nvarchar(50), IDAdresse nvarchar(50), bezugIDObjekt nvarchar(50),
  bezugIDInstanz nvarchar(50), statusDatum datetime, orgFilename nvarchar(255), DateiGröße float, dx int, dy int,
  orientation int, KundenportalGelesenAm datetime, datenInfo nvarchar(255), password nvarchar(50),
  PRIMARY KEY ([system_id] ASC));

-- Besitzerlisten der Benutzer und Gruppen (ModulRechtebrimeVex.defBesitzerListe bei der Anmeldung eines Benutzers mit
-- Besitzerfilter): ohne Eintrag sieht er in den Objekten mit Benutzerfilter keine Datensätze
CREATE TABLE BesitzerListeneinträge(system_id nvarchar(50) NOT NULL, system_delete_at datetime,
  IDBesitzerListe nvarchar(50), IDBenutzerGruppe nvarchar(50),
  PRIMARY KEY ([system_id] ASC));

-- Produkte der Kunden (Verträge, system_idobject '-5') in der Herstellerdatenbank: ClassDatenordner.getSupportUser
-- prüft den Hash aus Kundennummer und Seriennummer eines aktiven Produkts (ModulGroups.getProdukteSel)
CREATE TABLE data_produkte(system_id nvarchar(50) NOT NULL, system_idobject nvarchar(50), system_ArchivDatum datetime,
  IDAdresse nvarchar(50), seriennummer nvarchar(50), Ablauf datetime,
  PRIMARY KEY ([system_id] ASC));

-- Optionen (ModulImport.getOption, z.B. System\documentsInArchiveMonths beim Speichern eines Dokuments)
CREATE TABLE preferences(id nvarchar(255) NOT NULL, value nvarchar, PRIMARY KEY ([id] ASC));

-- ---------------------------------------------------------------------------------------------
-- Objekte: Basisobjekte mit Tabelle, Ableitungen mit basicIDobject (gleiche Tabelle)
INSERT INTO apiobjects(system_id, name, table_name, basicIDobject, is_group, groupRead, groupWrite, order_by, address_field) VALUES
  ('objects', 'Objekte', 'apiobjects', NULL, 0, 'admins', 'admins', 'name', NULL),
  ('properties', 'Eigenschaften', 'apiproperties', NULL, 0, 'admins', 'admins', 'sort', NULL),
  ('preferencesBasis', 'Einstellungen', 'apipreferences', NULL, 1, 'admins', 'admins', NULL, NULL),
  ('preferencesGlobal', 'Globale Einstellungen', 'apipreferences', 'preferencesBasis', 0, 'admins', 'admins', NULL, NULL),
  ('preferencesUsers', 'Benutzer-Einstellungen', 'apipreferences', 'preferencesBasis', 0, 'admins', 'admins', NULL, NULL),
  ('preferencesAdmins', 'Administrator-Einstellungen', 'apipreferences', 'preferencesBasis', 0, 'admins', 'admins', NULL, NULL),
  ('preferencesSystem', 'System-Einstellungen', 'apipreferences', 'preferencesBasis', 0, 'admins', 'admins', NULL, NULL),
  ('preferencesApplication', 'Anwendungs-Einstellungen', 'apipreferences', 'preferencesBasis', 0, 'admins', 'admins', NULL, NULL),
  ('preferencesPropertyDescription', 'Eigenschaftsbeschreibungen', 'apipreferences', 'preferencesBasis', 0, 'admins', 'admins', NULL, NULL),
  ('usersGroups', 'Benutzer und Gruppen', 'apigroups', NULL, 1, 'admins', 'admins', 'name', NULL),
  ('users', 'Benutzer', 'apigroups', 'usersGroups', 0, 'admins', 'admins', NULL, NULL),
  ('groups', 'Gruppen', 'apigroups', 'usersGroups', 0, 'admins', 'admins', NULL, NULL),
  ('groupMembers', 'Gruppenmitglieder', 'apigroupmembers', NULL, 0, 'admins', 'admins', NULL, NULL),
  ('devices', 'Geräte', 'apidevices', NULL, 0, 'admins', 'admins', 'lastLogin DESC', NULL),
  ('objectRights', 'Objektrechte', 'apiobjectrights', NULL, 0, 'admins', 'admins', NULL, NULL),
  ('propertyRights', 'Eigenschaftsrechte', 'apipropertyrights', NULL, 0, 'admins', 'admins', NULL, NULL),
  ('vorlagen', 'Vorlagen', 'apivorlagen', NULL, 0, 'admins', 'admins', 'name', NULL),
  ('5bac8c1a-4169-4fbd-add2-918dfde8e802', 'Anmeldungen', 'user_logins', NULL, 0, 'admins', 'admins', 'Datum DESC', NULL),
  ('-6', 'Standardadressen', 'data_adressen', NULL, 1, 'standard', 'standard', 'name', 'system_id'),
  ('366304453', 'Agenturen', 'data_adressen', '-6', 0, 'standard', 'standard', NULL, NULL),
  ('253453361', 'Mitarbeiter', 'data_adressen', '-6', 0, 'standard', 'standard', NULL, NULL),
  ('96357322', 'Kunden', 'data_adressen', '-6', 0, 'standard', 'standard', NULL, NULL),
  ('1067356201', 'Interessenten', 'data_adressen', '-6', 0, 'standard', 'standard', NULL, NULL),
  ('1067934670', 'Weitere Personen', 'data_adressen', '-6', 0, 'standard', 'standard', NULL, NULL),
  ('-8', 'Dokumente', 'data_dokumente', NULL, 0, 'standard', 'standard', 'datum DESC', 'IDAdresse'),
  -- ohne Tabelle: kupoTempLogin prüft die Leserechte darauf
  ('-54346245', 'Verträge aktive', NULL, NULL, 0, 'standard', 'standard', NULL, NULL),
  ('-57', 'Schäden', NULL, NULL, 0, 'standard', 'standard', NULL, NULL),
  ('-7', '-7', NULL, NULL, 0, 'standard', 'standard', NULL, NULL),
  ('1548325768', '1548325768', NULL, NULL, 0, 'standard', 'standard', NULL, NULL),
  ('1067417396', '1067417396', NULL, NULL, 0, 'standard', 'standard', NULL, NULL);
UPDATE apiobjects SET system_idobject='objects', system_recordTyp=1, version_object='2025-01-01 00:00:00';

-- Eigenschaften: Systemfelder jedes Basisobjekts (Kürzel für die ID der Eigenschaft)
CREATE TEMP TABLE basis(idObject, kurz, mitRecordTyp);
INSERT INTO basis VALUES ('objects', 'objects', 1), ('properties', 'properties', 1), ('preferencesBasis', 'preferences', 0),
  ('usersGroups', 'usersGroups', 1), ('groupMembers', 'groupMembers', 1), ('devices', 'devices', 0),
  ('objectRights', 'objectRights', 1), ('propertyRights', 'propertyRights', 1), ('vorlagen', 'vorlagen', 1),
  ('5bac8c1a-4169-4fbd-add2-918dfde8e802', 'logins', 0), ('-6', 'adressen', 0), ('-8', 'dokumente', 0);
CREATE TEMP TABLE systemfelder(bound_on, name, sort, datatype_database, field_size, nurRecordTyp);
INSERT INTO systemfelder VALUES ('system_id', 'ID', 901, 1, 50, 0), ('system_idobject', 'Objekt', 902, 1, 50, 0),
  ('system_created_at', 'Angelegt am', 903, 9, NULL, 0), ('system_created_iduser', 'Angelegt von', 904, 1, 50, 0),
  ('system_last_change_at', 'Geändert am', 905, 9, NULL, 0), ('system_last_change_IDUser', 'Geändert von', 906, 1, 50, 0),
  ('system_delete_at', 'Gelöscht am', 907, 9, NULL, 0), ('system_ArchivDatum', 'Archiviert am', 908, 9, NULL, 0),
  ('system_recordTyp', 'Datensatztyp', 909, 2, NULL, 1);
INSERT INTO apiproperties(system_id, idObject, sort, name, bound_on, datatype_database, field_size, hideInForm)
  SELECT b.kurz || '.' || f.bound_on, b.idObject, f.sort, f.name, f.bound_on, f.datatype_database, f.field_size, 1
  FROM basis b, systemfelder f WHERE f.nurRecordTyp = 0 OR b.mitRecordTyp = 1;
DROP TABLE basis;
DROP TABLE systemfelder;

-- Eigenschaften der Objekte (idSub_Object: Verknüpfung zu einem Objekt)
INSERT INTO apiproperties(system_id, idObject, sort, name, bound_on, datatype_database, field_size, idSub_Object, format) VALUES
  -- objects
  ('objects.name', 'objects', 10, 'Name', 'name', 1, 255, NULL, NULL),
  ('objects.table_name', 'objects', 20, 'Tabelle', 'table_name', 1, 255, NULL, NULL),
  ('objects.basicIDobject', 'objects', 30, 'Basisobjekt', 'basicIDobject', 1, 50, 'objects', NULL),
  ('objects.is_group', 'objects', 40, 'Objektgruppe', 'is_group', 5, NULL, NULL, NULL),
  ('objects.no_adress_filter', 'objects', 50, 'Ohne Adressfilter', 'no_adress_filter', 5, NULL, NULL, NULL),
  ('objects.no_user_filter', 'objects', 60, 'Ohne Benutzerfilter', 'no_user_filter', 5, NULL, NULL, NULL),
  ('objects.order_by', 'objects', 70, 'Sortierung', 'order_by', 1, 255, NULL, NULL),
  ('objects.group_field', 'objects', 80, 'Gruppierungsfeld', 'group_field', 1, 255, NULL, NULL),
  ('objects.address_field', 'objects', 90, 'Adressfeld', 'address_field', 1, 255, NULL, NULL),
  ('objects.parent_field', 'objects', 100, 'Vaterfeld', 'parent_field', 1, 255, NULL, NULL),
  ('objects.image_index', 'objects', 110, 'Bild', 'image_index', 1, 50, NULL, NULL),
  ('objects.selection', 'objects', 120, 'Selektion', 'selection', 6, NULL, NULL, NULL),
  ('objects.version_object', 'objects', 130, 'Version Objekt', 'version_object', 9, NULL, NULL, NULL),
  ('objects.version_database', 'objects', 140, 'Version Datenbank', 'version_database', 9, NULL, NULL, NULL),
  ('objects.groupRead', 'objects', 150, 'Lesegruppe', 'groupRead', 1, 50, NULL, NULL),
  ('objects.groupWrite', 'objects', 160, 'Schreibgruppe', 'groupWrite', 1, 50, NULL, NULL),
  ('objects.syncField', 'objects', 170, 'Abgleichfeld', 'syncField', 1, 255, NULL, NULL),
  ('objects.form_order', 'objects', 180, 'Formularreihenfolge', 'form_order', 6, NULL, NULL, NULL),
  ('objects.IDapplication', 'objects', 190, 'Applikation', 'IDapplication', 1, 50, NULL, NULL),
  -- properties
  ('properties.idObject', 'properties', 10, 'Objekt', 'idObject', 1, 50, 'objects', NULL),
  ('properties.name', 'properties', 20, 'Name', 'name', 1, 255, NULL, NULL),
  ('properties.bound_on', 'properties', 30, 'Gebunden an', 'bound_on', 1, 255, NULL, NULL),
  ('properties.sort', 'properties', 40, 'Sortierung', 'sort', 2, NULL, NULL, NULL),
  ('properties.datatype_database', 'properties', 50, 'Datentyp Datenbank', 'datatype_database', 2, NULL, NULL, NULL),
  ('properties.datatype_user', 'properties', 60, 'Datentyp Benutzer', 'datatype_user', 2, NULL, NULL, NULL),
  ('properties.field_size', 'properties', 70, 'Feldlänge', 'field_size', 2, NULL, NULL, NULL),
  ('properties.format', 'properties', 80, 'Format', 'format', 1, 50, NULL, NULL),
  ('properties.idSub_Object', 'properties', 90, 'Verknüpftes Objekt', 'idSub_Object', 1, 50, 'objects', NULL),
  ('properties.objektFeld', 'properties', 100, 'Objektfeld', 'objektFeld', 1, 255, NULL, NULL),
  ('properties.hide_relation', 'properties', 110, 'Beziehung ausblenden', 'hide_relation', 5, NULL, NULL, NULL),
  ('properties.show_in_brief_info', 'properties', 120, 'In Kurzinfo', 'show_in_brief_info', 5, NULL, NULL, NULL),
  ('properties.showInList', 'properties', 130, 'In Liste', 'showInList', 5, NULL, NULL, NULL),
  ('properties.hideInForm', 'properties', 140, 'Im Formular ausblenden', 'hideInForm', 5, NULL, NULL, NULL),
  ('properties.istIndiziert', 'properties', 150, 'Indiziert', 'istIndiziert', 5, NULL, NULL, NULL),
  ('properties.id_auto_value', 'properties', 160, 'Autowert', 'id_auto_value', 1, 50, NULL, NULL),
  ('properties.groupRead', 'properties', 170, 'Lesegruppe', 'groupRead', 1, 50, NULL, NULL),
  ('properties.groupWrite', 'properties', 180, 'Schreibgruppe', 'groupWrite', 1, 50, NULL, NULL),
  ('properties.is_compare_field', 'properties', 190, 'Abgleichfeld', 'is_compare_field', 2, NULL, NULL, NULL),
  ('properties.istEchteRelation', 'properties', 200, 'Echte Beziehung', 'istEchteRelation', 5, NULL, NULL, NULL),
  ('properties.relation_selection', 'properties', 210, 'Beziehungsselektion', 'relation_selection', 6, NULL, NULL, NULL),
  ('properties.relationPriority', 'properties', 220, 'Beziehungspriorität', 'relationPriority', 2, NULL, NULL, NULL),
  ('properties.show_derivation', 'properties', 230, 'Ableitungen zeigen', 'show_derivation', 5, NULL, NULL, NULL),
  ('properties.segment', 'properties', 240, 'Abschnitt', 'segment', 1, 255, NULL, NULL),
  ('properties.listValues', 'properties', 250, 'Listenwerte', 'listValues', 6, NULL, NULL, NULL),
  ('properties.default_value', 'properties', 260, 'Standardwert', 'default_value', 1, 255, NULL, NULL),
  ('properties.IDapplication', 'properties', 270, 'Applikation', 'IDapplication', 1, 50, NULL, NULL),
  -- Einstellungen (ClassPreferences)
  ('preferences.propID', 'preferencesBasis', 10, 'Einstellung', 'propID', 1, 255, NULL, NULL),
  ('preferences.value', 'preferencesBasis', 20, 'Wert', 'value', 6, NULL, NULL, NULL),
  ('preferences.datatype', 'preferencesBasis', 30, 'Datentyp', 'datatype', 2, NULL, NULL, NULL),
  ('preferences.IDAgentur', 'preferencesBasis', 40, 'Agentur', 'IDAgentur', 1, 50, NULL, NULL),
  ('preferences.IDUser', 'preferencesBasis', 50, 'Benutzer', 'IDUser', 1, 50, 'users', NULL),
  -- Benutzer und Gruppen (ClassGroup / ClassUser, Anmeldung)
  ('usersGroups.name', 'usersGroups', 10, 'Name', 'name', 1, 255, NULL, NULL),
  ('usersGroups.IDparent_user_group', 'usersGroups', 20, 'Mitglied von', 'IDparent_user_group', 1, 50, 'groups', NULL),
  ('users.email', 'users', 30, 'E-Mail', 'email', 1, 255, NULL, NULL),
  ('users.password', 'users', 40, 'Kennwort', 'password', 1, 255, NULL, 'password'),
  ('users.salt', 'users', 50, 'Salt', 'salt', 1, 50, NULL, 'password'),
  ('users.status', 'users', 60, 'Status', 'status', 2, NULL, NULL, NULL),
  ('users.statusDate', 'users', 70, 'Status am', 'statusDate', 9, NULL, NULL, NULL),
  ('users.failedLoginCount', 'users', 80, 'Fehlversuche', 'failedLoginCount', 2, NULL, NULL, NULL),
  ('users.failedLoginAt', 'users', 90, 'Letzter Fehlversuch', 'failedLoginAt', 9, NULL, NULL, NULL),
  ('users.oneTimeKey', 'users', 100, 'Einmal-Schlüssel', 'oneTimeKey', 1, 50, NULL, 'password'),
  ('users.oneTimeType', 'users', 110, 'Einmal-Schlüssel Typ', 'oneTimeType', 1, 50, NULL, NULL),
  ('users.oneTimeDate', 'users', 120, 'Einmal-Schlüssel am', 'oneTimeDate', 9, NULL, NULL, NULL),
  ('users.IDAdresse', 'users', 130, 'Adresse', 'IDAdresse', 1, 50, '-6', NULL),
  ('users.multiSession', 'users', 140, 'Mehrfachsitzung', 'multiSession', 5, NULL, NULL, NULL),
  ('users.touchVollversion', 'users', 150, 'Vollversion', 'touchVollversion', 5, NULL, NULL, NULL),
  ('users.useAdressFilter', 'users', 160, 'Adressfilter', 'useAdressFilter', 5, NULL, NULL, NULL),
  ('users.kundenportalBenutzerAnlegenSperren', 'users', 170, 'Kundenportal-Zugänge verwalten', 'kundenportalBenutzerAnlegenSperren', 5, NULL, NULL, NULL),
  ('users.keinBenutzerFilter', 'users', 180, 'Kein Benutzerfilter', 'keinBenutzerFilter', 5, NULL, NULL, NULL),
  ('users.showRecordsWithoutUser', 'users', 190, 'Datensätze ohne Besitzer zeigen', 'showRecordsWithoutUser', 5, NULL, NULL, NULL),
  -- Gruppenmitglieder
  ('groupMembers.IDGroup', 'groupMembers', 10, 'Gruppe', 'IDGroup', 1, 50, 'groups', NULL),
  ('groupMembers.IDMember', 'groupMembers', 20, 'Mitglied', 'IDMember', 1, 50, 'usersGroups', NULL),
  -- Geräte (Zwei-Faktor-Anmeldung, Push)
  ('devices.IDUser', 'devices', 10, 'Benutzer', 'IDUser', 1, 50, 'users', NULL),
  ('devices.IDDevice', 'devices', 20, 'Gerät', 'IDDevice', 1, 255, NULL, NULL),
  ('devices.info', 'devices', 30, 'Info', 'info', 1, 255, NULL, NULL),
  ('devices.countLogins', 'devices', 40, 'Anmeldungen', 'countLogins', 2, NULL, NULL, NULL),
  ('devices.lastLogin', 'devices', 50, 'Letzte Anmeldung', 'lastLogin', 9, NULL, NULL, NULL),
  ('devices.IPAdress', 'devices', 60, 'IP-Adresse', 'IPAdress', 1, 50, NULL, NULL),
  ('devices.istVerifiziert', 'devices', 70, 'Verifiziert', 'istVerifiziert', 5, NULL, NULL, NULL),
  ('devices.subscription', 'devices', 80, 'Push-Abonnement', 'subscription', 6, NULL, NULL, NULL),
  -- Objektrechte
  ('objectRights.idGroup', 'objectRights', 10, 'Gruppe', 'idGroup', 1, 50, 'usersGroups', NULL),
  ('objectRights.idObject', 'objectRights', 20, 'Objekt', 'idObject', 1, 50, 'objects', NULL),
  ('objectRights.rightRead', 'objectRights', 30, 'Lesen', 'rightRead', 2, NULL, NULL, NULL),
  ('objectRights.rightWrite', 'objectRights', 40, 'Schreiben', 'rightWrite', 2, NULL, NULL, NULL),
  ('objectRights.rightDelete', 'objectRights', 50, 'Löschen', 'rightDelete', 2, NULL, NULL, NULL),
  ('objectRights.selection', 'objectRights', 60, 'Selektion', 'selection', 6, NULL, NULL, NULL),
  ('objectRights.selectionField', 'objectRights', 70, 'Selektionsfeld', 'selectionField', 1, 255, NULL, NULL),
  ('objectRights.selectionComparer', 'objectRights', 80, 'Vergleich', 'selectionComparer', 2, NULL, NULL, NULL),
  ('objectRights.selectionValues', 'objectRights', 90, 'Selektionswerte', 'selectionValues', 6, NULL, NULL, NULL),
  ('objectRights.info', 'objectRights', 100, 'Info', 'info', 1, 255, NULL, NULL),
  -- Eigenschaftsrechte ('*' bei Objekt/Eigenschaft: alle)
  ('propertyRights.idGroup', 'propertyRights', 10, 'Gruppe', 'idGroup', 1, 50, 'usersGroups', NULL),
  ('propertyRights.idObject', 'propertyRights', 20, 'Objekt', 'idObject', 1, 50, NULL, NULL),
  ('propertyRights.IDProperty', 'propertyRights', 30, 'Eigenschaft', 'IDProperty', 1, 50, NULL, NULL),
  ('propertyRights.rightRead', 'propertyRights', 40, 'Lesen', 'rightRead', 2, NULL, NULL, NULL),
  ('propertyRights.rightWrite', 'propertyRights', 50, 'Schreiben', 'rightWrite', 2, NULL, NULL, NULL),
  ('propertyRights.rightDelete', 'propertyRights', 60, 'Löschen', 'rightDelete', 2, NULL, NULL, NULL),
  ('propertyRights.info', 'propertyRights', 70, 'Info', 'info', 1, 255, NULL, NULL),
  -- Vorlagen
  ('vorlagen.name', 'vorlagen', 10, 'Name', 'name', 1, 255, NULL, NULL),
  ('vorlagen.text', 'vorlagen', 20, 'Text', 'text', 6, NULL, NULL, 'html'),
  -- Anmeldungen (ClassUser.noteLogin / noteLogout)
  ('logins.IDBenutzer', '5bac8c1a-4169-4fbd-add2-918dfde8e802', 10, 'Benutzer', 'IDBenutzer', 1, 50, 'users', NULL),
  ('logins.Datum', '5bac8c1a-4169-4fbd-add2-918dfde8e802', 20, 'Datum', 'Datum', 4, NULL, NULL, NULL),
  ('logins.WebApp', '5bac8c1a-4169-4fbd-add2-918dfde8e802', 30, 'WebApp', 'WebApp', 5, NULL, NULL, NULL),
  ('logins.vonUhrzeit', '5bac8c1a-4169-4fbd-add2-918dfde8e802', 40, 'Von', 'vonUhrzeit', 9, NULL, NULL, NULL),
  ('logins.bisUhrzeit', '5bac8c1a-4169-4fbd-add2-918dfde8e802', 50, 'Bis', 'bisUhrzeit', 9, NULL, NULL, NULL),
  -- Adressen (Agenturen, Mitarbeiter, Kunden; Registrierung, Kundenportal)
  ('adressen.anrede', '-6', 10, 'Anrede', 'anrede', 1, 50, NULL, NULL),
  ('adressen.vorname', '-6', 20, 'Vorname', 'vorname', 1, 255, NULL, NULL),
  ('adressen.name', '-6', 30, 'Name', 'name', 1, 255, NULL, NULL),
  ('adressen.zusatz1', '-6', 40, 'Zusatz', 'zusatz1', 1, 255, NULL, NULL),
  ('adressen.straße', '-6', 50, 'Straße', 'straße', 1, 255, NULL, NULL),
  ('adressen.plz', '-6', 60, 'PLZ', 'plz', 1, 50, NULL, NULL),
  ('adressen.ort', '-6', 70, 'Ort', 'ort', 1, 255, NULL, NULL),
  ('adressen.land', '-6', 80, 'Land', 'land', 1, 255, NULL, NULL),
  ('adressen.telefon1', '-6', 90, 'Telefon', 'telefon1', 1, 255, NULL, NULL),
  ('adressen.eMail', '-6', 100, 'E-Mail', 'eMail', 1, 255, NULL, NULL),
  ('adressen.emailfirma', '-6', 110, 'E-Mail Firma', 'emailfirma', 1, 255, NULL, NULL),
  ('adressen.ansprechpartner', '-6', 120, 'Ansprechpartner', 'ansprechpartner', 1, 255, NULL, NULL),
  ('adressen.briefanrede', '-6', 130, 'Briefanrede', 'briefanrede', 1, 255, NULL, NULL),
  ('adressen.Kundennummer', '-6', 140, 'Kundennummer', 'Kundennummer', 1, 50, NULL, NULL),
  ('adressen.IDAgentur', '-6', 150, 'Agentur', 'IDAgentur', 1, 50, '366304453', NULL),
  ('adressen.IDHauptadresse', '-6', 160, 'Hauptadresse', 'IDHauptadresse', 1, 50, '-6', NULL),
  ('adressen.showInParentPortal', '-6', 170, 'Im Portal der Hauptadresse', 'showInParentPortal', 5, NULL, NULL, NULL),
  ('adressen.webUser', '-6', 180, 'Kundenportal-Benutzer', 'webUser', 1, 255, NULL, NULL),
  ('adressen.webNachrichtenErlaubt', '-6', 190, 'Web-Nachrichten erlaubt', 'webNachrichtenErlaubt', 5, NULL, NULL, NULL),
  ('adressen.touchstandard', '-6', 200, 'Standard-Agentur', 'touchstandard', 5, NULL, NULL, NULL),
  ('adressen.KontaktDurch', '-6', 210, 'Kontakt durch', 'KontaktDurch', 1, 255, NULL, NULL),
  ('adressen.ErstkontaktAm', '-6', 220, 'Erstkontakt am', 'ErstkontaktAm', 9, NULL, NULL, NULL),
  ('adressen.hostingAdminPassword', '-6', 230, 'Hosting-Kennwort', 'hostingAdminPassword', 1, 255, NULL, 'password'),
  ('adressen.system_portalGesperrtAm', '-6', 240, 'Im Portal gesperrt am', 'system_portalGesperrtAm', 9, NULL, NULL, NULL),
  ('adressen.system_last_change_info', '-6', 250, 'Änderungsinfo', 'system_last_change_info', 1, 255, NULL, NULL),
  -- Dokumente (ModulDocument; die Datei liegt als ZIP im Archivordner)
  ('dokumente.datum', '-8', 10, 'Datum', 'datum', 9, NULL, NULL, NULL),
  ('dokumente.info', '-8', 20, 'Info', 'info', 1, 255, NULL, NULL),
  ('dokumente.typ', '-8', 30, 'Typ', 'typ', 1, 50, NULL, NULL),
  ('dokumente.IDAdresse', '-8', 40, 'Adresse', 'IDAdresse', 1, 50, '-6', NULL),
  ('dokumente.bezugIDObjekt', '-8', 50, 'Bezug Objekt', 'bezugIDObjekt', 1, 50, NULL, NULL),
  ('dokumente.bezugIDInstanz', '-8', 60, 'Bezug Datensatz', 'bezugIDInstanz', 1, 50, NULL, NULL),
  ('dokumente.statusDatum', '-8', 70, 'Geändert am', 'statusDatum', 9, NULL, NULL, NULL),
  ('dokumente.orgFilename', '-8', 80, 'Dateiname', 'orgFilename', 1, 255, NULL, NULL),
  ('dokumente.DateiGröße', '-8', 90, 'Dateigröße (KB)', 'DateiGröße', 3, NULL, NULL, NULL),
  ('dokumente.dx', '-8', 100, 'Breite', 'dx', 2, NULL, NULL, NULL),
  ('dokumente.dy', '-8', 110, 'Höhe', 'dy', 2, NULL, NULL, NULL),
  ('dokumente.orientation', '-8', 120, 'Ausrichtung', 'orientation', 2, NULL, NULL, NULL),
  ('dokumente.KundenportalGelesenAm', '-8', 130, 'Im Kundenportal gelesen am', 'KundenportalGelesenAm', 9, NULL, NULL, NULL),
  ('dokumente.datenInfo', '-8', 140, 'Archivdatei', 'datenInfo', 1, 255, NULL, NULL),
  ('dokumente.password', '-8', 150, 'Kennwort', 'password', 1, 50, NULL, 'password');
UPDATE apiproperties SET system_idobject='properties', system_recordTyp=1;
UPDATE apiproperties SET show_in_brief_info=1, showInList=1 WHERE bound_on IN ('name', 'vorname', 'email', 'info', 'propID', 'IDDevice');

-- Gruppen: Administratoren erben die Rechte der Standard-Gruppe. supportUser ist der Gastbenutzer der Support-Sitzung
-- (ClassDatenordner.getSupportUser setzt Adresse und Name des Kunden ein)
INSERT INTO apigroups(system_id, system_idobject, system_recordTyp, name, IDparent_user_group) VALUES
  ('standard', 'groups', 1, 'Standard', NULL),
  ('admins', 'groups', 1, 'Administratoren', 'standard'),
  ('kundenportal', 'groups', 1, 'Kundenportal', NULL),
  ('supportUser', 'users', 1, 'Support', 'standard');

-- Eigenschaftsrechte: die Standard-Gruppe darf alle Eigenschaften lesen und schreiben
INSERT INTO apipropertyrights(system_id, system_idobject, system_recordTyp, idGroup, idObject, IDProperty, rightRead, rightWrite, info) VALUES
  ('standard.alle', 'propertyRights', 3, 'standard', '*', '*', 1, 1, 'alle Eigenschaften');

-- Vorlagen der Systemmails (Platzhalter in geschweiften Klammern, ModulRegistration)
INSERT INTO apivorlagen(system_id, system_idobject, system_recordTyp, name, text) VALUES
  ('registration', 'vorlagen', 3, 'Registrierung',
   '<p>{briefanrede}</p><p>vielen Dank für Ihre Registrierung. Ihr Benutzername lautet {email}.</p>' ||
   '<p>Bitte vergeben Sie unter <a href="{link}">{link}</a> Ihr Kennwort mit dem Sicherheitscode <b>{code}</b>.</p>' ||
   '<p>Mit freundlichen Grüßen</p>'),
  ('ResetPassword', 'vorlagen', 3, 'Kennwort zurücksetzen',
   '<p>{briefanrede}</p><p>Sie haben das Zurücksetzen Ihres Kennworts angefordert. Ihr Sicherheitscode lautet <b>{code}</b>.</p>' ||
   '<p>Falls Sie dies nicht angefordert haben, ignorieren Sie diese E-Mail.</p><p>Mit freundlichen Grüßen</p>'),
  ('NewDevice', 'vorlagen', 3, 'Neues Gerät',
   '<p>{briefanrede}</p><p>an Ihrem Zugang hat sich das Gerät <b>{device}</b> angemeldet.</p>' ||
   '<p>Um das Gerät freizugeben, öffnen Sie bitte <a href="{link}">diesen Link</a>.</p><p>Mit freundlichen Grüßen</p>');
