"""Erstellt die verschlüsselte Init-Datenbank aBDatabaseInit.db aus aBDatabaseInit.sql.

Aufruf (Build, garmeToServiceWindowsDienst.csproj): initdb.py <sql-skript> <ziel.db> <nuget-paket sqlite3mc.pclraw.lib> <kennwort>
Verschlüsselt wird mit der nativen Bibliothek von SQLite3MC, die System.Data.SQLite beim Öffnen mit
"Password=" verwendet (sqlite3_key, Standard-Verschlüsselung von SQLite3MC).
"""
import ctypes
import os
import platform
import sys


def bibliothek(paketOrdner):
    """native SQLite3MC-Bibliothek des Pakets für diese Plattform"""
    system = platform.system()
    arch = {"x86_64": "x64", "amd64": "x64", "aarch64": "arm64", "arm64": "arm64"}.get(platform.machine().lower(), "x64")
    if system == "Windows":
        rid, datei = "win-" + arch, "sqlite3mc.dll"
    elif system == "Darwin":
        rid, datei = "osx-" + arch, "libsqlite3mc.dylib"
    else:
        rid, datei = "linux-" + arch, "libsqlite3mc.so"
    return os.path.join(paketOrdner, "runtimes", rid, "native", datei)


def main(sqlPfad, zielPfad, paketOrdner, kennwort):
    lib = ctypes.CDLL(bibliothek(paketOrdner))
    lib.sqlite3_errmsg.restype = ctypes.c_char_p
    with open(sqlPfad, encoding="utf-8") as f:
        skript = f.read()

    # erst in eine temporäre Datei schreiben, damit nach einem Fehler keine halbe Datenbank liegen bleibt
    temp = zielPfad + ".tmp"
    if os.path.exists(temp):
        os.remove(temp)
    db = ctypes.c_void_p()
    try:
        if lib.sqlite3_open(temp.encode("utf-8"), ctypes.byref(db)) != 0:
            raise RuntimeError(lib.sqlite3_errmsg(db).decode("utf-8"))
        schlüssel = kennwort.encode("utf-8")
        if lib.sqlite3_key(db, schlüssel, len(schlüssel)) != 0:
            raise RuntimeError(lib.sqlite3_errmsg(db).decode("utf-8"))
        if lib.sqlite3_exec(db, skript.encode("utf-8"), None, None, None) != 0:
            raise RuntimeError(lib.sqlite3_errmsg(db).decode("utf-8"))
    finally:
        lib.sqlite3_close(db)
    os.replace(temp, zielPfad)


if __name__ == "__main__":
    if len(sys.argv) != 5:
        sys.exit(__doc__)
    try:
        main(*sys.argv[1:])
    except Exception as e:
        sys.exit("initdb.py: Fehler beim Erstellen der Init-Datenbank: " + str(e))
