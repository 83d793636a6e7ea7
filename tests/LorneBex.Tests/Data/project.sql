-- The project tables of a vList project as an older program wrote it (before schema version 1);
-- a project file holds these beside the component tables of components.sql.
CREATE TABLE project (gid TEXT PRIMARY KEY, project_name TEXT DEFAULT '', project_number TEXT DEFAULT '', listed_by TEXT DEFAULT '', location_gid TEXT DEFAULT '');
CREATE TABLE WeldLines (gid TEXT PRIMARY KEY, line_name TEXT DEFAULT '');
CREATE TABLE ThreadPieces (gid TEXT PRIMARY KEY, line_gid TEXT DEFAULT '', length DOUBLE DEFAULT 0);
CREATE TABLE HangerLines (gid TEXT PRIMARY KEY, line_name TEXT DEFAULT '');
CREATE TABLE HangerParts (gid TEXT PRIMARY KEY, line_gid TEXT DEFAULT '', qty INTEGER DEFAULT 1);
CREATE TABLE LooseParts (gid TEXT PRIMARY KEY, qty INTEGER DEFAULT 1, description TEXT DEFAULT '', revit_family TEXT DEFAULT '');

INSERT INTO project (gid, project_name, project_number) VALUES ('PRJ-1', 'Warehouse 7', '2417');
INSERT INTO ThreadPieces (gid, line_gid, length) VALUES ('T-1', 'L-1', 120);
INSERT INTO HangerParts (gid, line_gid) VALUES ('H-1', 'HL-1');
INSERT INTO LooseParts (gid, description, revit_family) VALUES ('LP-1', 'Cap 2"', 'Cap');
