-- vCalc's stock component database (components.vdb; components_emea.vdb is the same for the EMEA
-- market): the tables and columns that the program's SQL reads, at schema version 2.2, with the
-- smallest stock that a project works with: steel pipe, schedule 10 and 40, in six sizes.
-- Made into a database with:  sqlite3 components.vdb < components.sql
CREATE TABLE version (gid TEXT DEFAULT '', date TEXT DEFAULT '', table_name TEXT DEFAULT '', user TEXT DEFAULT '', notes TEXT DEFAULT '', notes1 TEXT DEFAULT '', schema_version REAL DEFAULT 0);
CREATE TABLE deleted_gids (gid TEXT DEFAULT '' UNIQUE, table_name TEXT DEFAULT '', description TEXT DEFAULT '', owner TEXT DEFAULT '', date_time TEXT DEFAULT '', PRIMARY KEY(gid));
CREATE TABLE category (gid TEXT DEFAULT '' PRIMARY KEY, name TEXT DEFAULT '', owner TEXT DEFAULT 'U', notes TEXT DEFAULT '', type TEXT DEFAULT '');
CREATE TABLE category_members (gid TEXT DEFAULT '' PRIMARY KEY, category_gid TEXT DEFAULT '', name TEXT DEFAULT '', owner TEXT DEFAULT 'U', notes TEXT DEFAULT '');
CREATE TABLE components (gid TEXT DEFAULT '' PRIMARY KEY, member_gid TEXT DEFAULT '', name TEXT DEFAULT '', short_name TEXT DEFAULT '', owner TEXT DEFAULT 'U', notes TEXT DEFAULT '', component_type INTEGER DEFAULT 0, cfactor INTEGER DEFAULT 120, roughness REAL DEFAULT 0.00015, check_valve INTEGER DEFAULT 0, dry_pipe INTEGER DEFAULT 0, fitting_id INTEGER DEFAULT 0, flex_min_distance REAL DEFAULT 0);
CREATE TABLE sizes2 (id INTEGER PRIMARY KEY AUTOINCREMENT, metric_desc TEXT DEFAULT '', metric_val REAL DEFAULT 0, imperial_desc TEXT DEFAULT '', imperial_val REAL DEFAULT 0, internal_diameter REAL DEFAULT 0, map_max REAL DEFAULT 0, disablerow INTEGER DEFAULT 0, owner TEXT DEFAULT 'V');
CREATE TABLE eqlcurve (gid TEXT DEFAULT '' PRIMARY KEY, component_gid TEXT DEFAULT '', size_id INTEGER DEFAULT 0, eql REAL DEFAULT 0, owner TEXT DEFAULT 'U');
CREATE TABLE curves (gid TEXT DEFAULT '' PRIMARY KEY, eqlcurve_gid TEXT DEFAULT '', x REAL DEFAULT 0, y REAL DEFAULT 0, owner TEXT DEFAULT 'U');
CREATE TABLE flex_lengths (id INTEGER PRIMARY KEY AUTOINCREMENT, metric_desc TEXT DEFAULT '', metric_val REAL DEFAULT 0, imperial_desc TEXT DEFAULT '', imperial_val REAL DEFAULT 0, owner TEXT DEFAULT 'V');
CREATE TABLE map (id INTEGER PRIMARY KEY AUTOINCREMENT, family_name TEXT DEFAULT '', type_name TEXT DEFAULT '', part_name TEXT DEFAULT '', part_id INTEGER DEFAULT 0, component_gid TEXT DEFAULT '', component_name TEXT DEFAULT '', fitting_standard_member_gid TEXT DEFAULT '', owner TEXT DEFAULT 'U');

INSERT INTO version (gid, date, table_name, user, schema_version) VALUES ('V', '2025-01-01T00:00:00', 'components', 'V', 2.2);
INSERT INTO category (gid, name, owner, type) VALUES ('c0a1f3de-0000-4000-8000-000000000001', 'Pipe', 'V', 'Pipe');
INSERT INTO category_members (gid, category_gid, name, owner) VALUES ('c0a1f3de-0000-4000-8000-000000000002', 'c0a1f3de-0000-4000-8000-000000000001', 'Steel', 'V');
INSERT INTO components (gid, member_gid, name, short_name, owner, component_type, cfactor, roughness) VALUES
  ('c0a1f3de-0000-4000-8000-000000000010', 'c0a1f3de-0000-4000-8000-000000000002', 'Schedule 10', 'Sch 10', 'V', 3, 120, 0.00015),
  ('c0a1f3de-0000-4000-8000-000000000040', 'c0a1f3de-0000-4000-8000-000000000002', 'Schedule 40', 'Sch 40', 'V', 3, 120, 0.00015);
INSERT INTO sizes2 (id, metric_desc, metric_val, imperial_desc, imperial_val, internal_diameter, map_max) VALUES
  (1, '25 mm', 25, '1"', 1, 1.097, 1.1),
  (2, '32 mm', 32, '1-1/4"', 1.25, 1.442, 1.4),
  (3, '40 mm', 40, '1-1/2"', 1.5, 1.682, 1.6),
  (4, '50 mm', 50, '2"', 2, 2.157, 2.1),
  (5, '65 mm', 65, '2-1/2"', 2.5, 2.635, 2.6),
  (6, '80 mm', 80, '3"', 3, 3.26, 3.2);
-- A pipe's sizes are its eqlcurve rows (eql 1 marks a size the pipe comes in).
INSERT INTO eqlcurve (gid, component_gid, size_id, eql, owner)
  SELECT 'e10-' || id, 'c0a1f3de-0000-4000-8000-000000000010', id, 1, 'V' FROM sizes2;
INSERT INTO eqlcurve (gid, component_gid, size_id, eql, owner)
  SELECT 'e40-' || id, 'c0a1f3de-0000-4000-8000-000000000040', id, 1, 'V' FROM sizes2;
INSERT INTO flex_lengths (metric_desc, metric_val, imperial_desc, imperial_val) VALUES ('1.2 m', 1.2, '4 ft', 4), ('1.8 m', 1.8, '6 ft', 6);
