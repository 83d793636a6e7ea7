-- DesignManager.dat: the hydraulic program's own cylinder and nozzle tables (the project's cylinder).
CREATE TABLE flaschenInert (ArtNr INTEGER, Nennvolumen REAL, Druckstufe REAL, nomFuellmenge REAL, Ventiltyp TEXT);
INSERT INTO flaschenInert VALUES (4001080, 80.0, 300.0, 24.6, 'CV98');
CREATE TABLE DuesenBlendenZuordnung (Duese INTEGER, Blende INTEGER, Spruehwinkel INTEGER, Gewinde TEXT);
