-- A clean-agent project as vInert leaves it after a calculation: one Nitrogen (OXEO PR) zone with
-- one room of one part, two cylinders, a pipe from the container valve over the manifold to one
-- nozzle, and one screenshot chosen for print. The tables and columns are those that rendaDex's
-- SQL reads; the declared types give the .NET types that its casts expect.
CREATE TABLE Projekt (Projekt_Id INTEGER PRIMARY KEY, Kunde TEXT, Projektname TEXT, Datum TEXT, Gebaeude TEXT,
  Benutzer TEXT, Projektnr TEXT, Loeschbereich TEXT, Info_prj TEXT, Richtlinie INTEGER, Approval INT, System INTEGER);
INSERT INTO Projekt VALUES (0, 'Harbour Data Ltd', 'Server Hall North', '2026-03-14', '12 Quay Street', 'J. Planner',
  'P-4711', 'Server room', 'Raised floor included', 10, 501, 2);

CREATE TABLE Anlagendaten (Projekt_Id INTEGER, SystemType INT, FlaschenAnzahl INTEGER, FlaschenArtikelnummer INTEGER,
  Flaschendruck REAL, Flaschendruck_us REAL, Ausbringzeit REAL, HoeheNN REAL, ScheduleHD TEXT, ScheduleD TEXT,
  Duesenkatalog TEXT, Umgebungstemperatur REAL, Dueseneingabe_proz INTEGER);
INSERT INTO Anlagendaten VALUES (0, 403, 2, 4001080, 300.0, 4351.1, 60.0, 0.0, '80', '40', 'NPT/ANSI', 21.0, 0);

CREATE TABLE Raeume (id INTEGER PRIMARY KEY, Raum TEXT, Volumen REAL, zone_id INTEGER);
INSERT INTO Raeume VALUES (1, 'Hall A', 250.0, 1);

CREATE TABLE Raumteile (Raumteil INTEGER PRIMARY KEY, Raum TEXT, Bezeichnung TEXT, Laenge REAL, Breite REAL, Hoehe REAL,
  Vol REAL, Vg REAL, Q REAL, qsp REAL, Zusatzmenge REAL, Konzentration REAL);
INSERT INTO Raumteile VALUES (1, 'Hall A', 'Main space', 10.0, 8.0, 3.125, 250.0, 10.0, 120.5, 120.5, 0.0, 40.0);

CREATE TABLE selneRix (id INTEGER PRIMARY KEY, name TEXT, volume REAL, agent_quantity REAL, qsp REAL,
  calculated_containers INTEGER, requested_containers INTEGER, calculated_quantity REAL, container_fill REAL,
  nodes TEXT, nozzle_nodes TEXT, selector_valve_node INTEGER);
INSERT INTO selneRix VALUES (1, 'Zone 1', 250.0, 120.5, 120.5, 2, 2, 121.0, 0.0, '1,2,3', '3', NULL);

CREATE TABLE viking (Projekt_Id INTEGER PRIMARY KEY, bom_zones INTEGER DEFAULT 1, bom_lockout_valve INTEGER DEFAULT 0,
  bom_manual_release INTEGER DEFAULT 0, bom_safety_kit INTEGER DEFAULT 0, bom_canada_tanks INTEGER DEFAULT 0,
  bom_reserve INTEGER DEFAULT 0, signs_eng INTEGER DEFAULT 1, signs_fra INTEGER DEFAULT 0, signs_esp INTEGER DEFAULT 0,
  no_rack INTEGER DEFAULT 0, includeRefillAdapter INTEGER DEFAULT 0, CalculationState INTEGER);
INSERT INTO viking (Projekt_Id, CalculationState) VALUES (0, 3);

CREATE TABLE Mengenauslegung (Konzentration REAL, Umgebungstemp REAL);
INSERT INTO Mengenauslegung VALUES (40.0, 21.0);

CREATE TABLE SystemWerte (Zeit_Q_spez REAL, DischargeTime95 REAL);
INSERT INTO SystemWerte VALUES (55.0, 58.5);

CREATE TABLE Duesen (DNr INTEGER, RP_ein INTEGER, Bezeichnung TEXT, Artikelnummer INTEGER, Nennweite INTEGER,
  Spruehwinkel INTEGER, Raum TEXT, Raumteil TEXT, Austrag REAL, AustragAmt REAL);
INSERT INTO Duesen VALUES (1, 3, 'D1', 889040, 25, 360, 'Hall A', 'Main space', 120.5, 120.5);

CREATE TABLE Duesenauslegung (Duesennr INTEGER, Austrag_LM REAL, p_vor REAL, Blende REAL, LaufzeitZurDuese REAL,
  L_v REAL, Zeit REAL);
INSERT INTO Duesenauslegung VALUES (1, 2.0, 35.0, 9.5, 1.2, 0.0, 60.0);

CREATE TABLE Rohrnetz (RP_ein INTEGER, RP_aus INTEGER, Nennweite INTEGER, Laenge REAL, systemPart INTEGER,
  Component INT, Duesennr INTEGER, MPRohr REAL, Quality TEXT, Artnr INTEGER, nomPressure REAL, vol_rohr REAL);
INSERT INTO Rohrnetz VALUES (1, 2, 50, 3.0, 904, 1013, 0, 2.0, 'Sch80', 0, 300.0, 0.006);
INSERT INTO Rohrnetz VALUES (2, 3, 25, 12.0, 903, 1003, 1, 2.0, 'Sch40', 0, 60.0, 0.0066);

CREATE TABLE RohrnetzEx (RP_ein INTEGER, RP_aus INTEGER, Ausrichtung INTEGER);
INSERT INTO RohrnetzEx VALUES (1, 2, 6);
INSERT INTO RohrnetzEx VALUES (2, 3, 8);

CREATE TABLE Massenstrom (RP_ein INTEGER, RP_aus INTEGER, p_aus REAL, MP_GES REAL, MP_GAS REAL);
INSERT INTO Massenstrom VALUES (1, 2, 55.0, 2.0, 2.0);
INSERT INTO Massenstrom VALUES (2, 3, 35.0, 2.0, 2.0);

CREATE TABLE Druckausgleich (Raumname TEXT, Richtlinie INTEGER, dp_Raum_o REAL, dp_Raum_u REAL, Vol_Raum REAL,
  luftfeuchte REAL, XX_neg REAL, XX_pos REAL, lwg REAL, Oeffnungszeit REAL, DischargeTime95 REAL, MaxTemp REAL);
INSERT INTO Druckausgleich VALUES ('Hall A', 10, 500.0, 500.0, 250.0, 50.0, 400.0, 420.0, 0.6, 12.0, 58.5, 30.0);

CREATE TABLE ErrorList (ErrContext INTEGER, ErrId INTEGER, ErrText TEXT);

CREATE TABLE vikingScreenshots (id INTEGER PRIMARY KEY, name TEXT, image TEXT, selected_for_print INTEGER);
INSERT INTO vikingScreenshots VALUES (1, 'Riser view',
  'iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==', 1);

CREATE TABLE vikingRevitElements (StartNode INTEGER, EndNode INTEGER, ElementId INTEGER, Length REAL, Diameter REAL,
  Direction INTEGER, Description TEXT, PartNumber TEXT, VikingPartNumber TEXT, SprayAngle INTEGER);

CREATE TABLE vikingBOM (partnumber TEXT, quantity REAL);
INSERT INTO vikingBOM VALUES ('25128', 1.0);
INSERT INTO vikingBOM VALUES ('PIPE-12', 2.0);
