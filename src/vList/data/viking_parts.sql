-- viking_parts.vdb, the Viking component database that the program copies to the user's
-- component database and merges into every project: the component tables in their first form,
-- the pipe sizes and the Viking fabrication location. The program's schema upgrade (run by the
-- merge, vMerge) brings the tables to their current form when a project opens.
-- empty.vdb starts from this script too: a project holds the component tables beside its own.
CREATE TABLE version (gid TEXT PRIMARY KEY, date TEXT DEFAULT '', components TEXT DEFAULT '');
CREATE TABLE sizes2 (id INTEGER PRIMARY KEY, imperial_desc TEXT, metric_desc TEXT, imperial_val DOUBLE, metric_val DOUBLE, pipe_diameter TEXT DEFAULT '00',
  parts_diameter TEXT DEFAULT '00', map_max DOUBLE DEFAULT 0, internal_diameter DOUBLE DEFAULT 0, owner TEXT DEFAULT 'V');
CREATE TABLE category (gid TEXT PRIMARY KEY, name TEXT, owner TEXT DEFAULT 'V', notes TEXT DEFAULT '', sort_order TEXT DEFAULT '', type TEXT DEFAULT '', available TEXT DEFAULT 'Y', e_type INTEGER DEFAULT 0, source TEXT DEFAULT '',
  short_name TEXT DEFAULT '', encoded_part_number TEXT DEFAULT '');
CREATE TABLE subcategory (gid TEXT PRIMARY KEY, category_gid TEXT, name TEXT, owner TEXT DEFAULT 'V', notes TEXT DEFAULT '', pipe_code INTEGER DEFAULT 0, encoded_part_number TEXT DEFAULT '', type_code INTEGER DEFAULT 0, short_name TEXT DEFAULT '', export_class TEXT DEFAULT '', sort_order TEXT DEFAULT '', source TEXT DEFAULT '', pressure_rating INTEGER DEFAULT 0);
CREATE TABLE components (gid TEXT PRIMARY KEY, subcategory_gid TEXT, name TEXT, owner TEXT DEFAULT 'V', notes TEXT DEFAULT '', short_name TEXT DEFAULT '', component_type INTEGER DEFAULT 0, fitting_id INTEGER DEFAULT 0, changed_gid TEXT DEFAULT '', id INTEGER, part_number TEXT DEFAULT '', alt_part_number TEXT DEFAULT '', encoded_part_number TEXT DEFAULT '', type_code INTEGER, pipe_length DOUBLE DEFAULT 0, image TEXT DEFAULT '', nipple_gid TEXT DEFAULT '', sort_order TEXT DEFAULT '', takeout_a DOUBLE DEFAULT 0, takeout_b DOUBLE DEFAULT 0, number_of_outlets INTEGER DEFAULT 0, group_code TEXT DEFAULT '', pipe_end_prep TEXT DEFAULT '');
CREATE TABLE components_fitpos (key TEXT PRIMARY KEY, keypad TEXT DEFAULT '', sdesc TEXT DEFAULT '', ldesc TEXT DEFAULT '', user_ldesc TEXT DEFAULT '', user_sdesc TEXT DEFAULT '');
CREATE TABLE components_pipe (gid TEXT PRIMARY KEY, component_gid TEXT, size_id INTEGER, length DOUBLE DEFAULT 0, owner TEXT DEFAULT 'V');
CREATE TABLE components_keypad (gid TEXT PRIMARY KEY, component_gid TEXT, 'group' TEXT DEFAULT '', desc TEXT DEFAULT '', key_default TEXT DEFAULT '', key_defined TEXT DEFAULT '', png_default TEXT DEFAULT '', png_defined TEXT DEFAULT '', owner TEXT DEFAULT 'V');
CREATE TABLE components_hanger_kits (gid TEXT PRIMARY KEY, component_gid TEXT, qty INTEGER DEFAULT 1, rod_code TEXT DEFAULT '', takeout_a DOUBLE DEFAULT 0, takeout_b DOUBLE DEFAULT 0,
  part_component_gid TEXT DEFAULT '', component_part_gid TEXT DEFAULT '', d_code TEXT DEFAULT '', l_code TEXT DEFAULT '', owner TEXT DEFAULT 'V');
CREATE TABLE components_parts_kits (gid TEXT DEFAULT '' UNIQUE, kit_gid TEXT DEFAULT '', qty INTEGER DEFAULT 1, length DOUBLE DEFAULT 0.0, desc TEXT DEFAULT '', part_number TEXT DEFAULT '', component_part_gid TEXT DEFAULT NULL, source TEXT DEFAULT '', d_code TEXT DEFAULT '', l_code TEXT DEFAULT '', owner TEXT DEFAULT '', PRIMARY KEY(gid));
CREATE TABLE components_parts (gid TEXT PRIMARY KEY, component_gid TEXT, name TEXT DEFAULT '', short_name TEXT DEFAULT '', d1 INTEGER DEFAULT 0, d2 INTEGER DEFAULT 0, d3 INTEGER DEFAULT 0, d4 INTEGER DEFAULT 0, length DOUBLE DEFAULT 0, available TEXT DEFAULT 'Y', is_close_nipple INTEGER DEFAULT 0, owner TEXT DEFAULT 'V', length2 DOUBLE DEFAULT 0);
CREATE TABLE deleted_gids (gid TEXT PRIMARY KEY, table_name TEXT DEFAULT '', owner TEXT DEFAULT 'V', description TEXT DEFAULT '', date_time TEXT DEFAULT '');
CREATE TABLE map (gid TEXT PRIMARY KEY, family_name TEXT DEFAULT '', type_name TEXT DEFAULT '', part_id INTEGER DEFAULT 0, component_gid TEXT DEFAULT '');
CREATE TABLE map_parts (gid TEXT PRIMARY KEY, component_part_gid TEXT DEFAULT '', owner TEXT DEFAULT 'V', size TEXT DEFAULT '', class_name TEXT DEFAULT '', tyl_desc TEXT DEFAULT '',
  size_class_name TEXT DEFAULT '', component_gid TEXT DEFAULT '');
CREATE TABLE map_pipeType (gid TEXT PRIMARY KEY, pipe_type TEXT DEFAULT '', component_gid TEXT DEFAULT '', owner TEXT DEFAULT 'V');
CREATE TABLE map_hangers (gid TEXT PRIMARY KEY, hanger_code TEXT DEFAULT '', component_gid TEXT DEFAULT '', owner TEXT DEFAULT 'V');
CREATE TABLE part_numbers (gid TEXT PRIMARY KEY, component_gid TEXT DEFAULT '', component_part_gid TEXT DEFAULT '', location_gid TEXT DEFAULT '', part_number TEXT DEFAULT '', size TEXT DEFAULT '', class_name TEXT DEFAULT '', owner TEXT DEFAULT 'V', price DOUBLE DEFAULT 0, cost DOUBLE DEFAULT 0, tyl_desc TEXT DEFAULT '');
-- part_numbers_labor in the form of vMerge.alterTables' create_partnumberslabor (the upgrade leaves a table that has cost).
CREATE TABLE part_numbers_labor (gid TEXT DEFAULT '' UNIQUE, category TEXT DEFAULT '', subcategory TEXT DEFAULT '', schedule TEXT DEFAULT '', finish TEXT DEFAULT 'B', d1 INTEGER DEFAULT 0,
  d2 INTEGER DEFAULT 0, location_gid TEXT DEFAULT '', part_number TEXT DEFAULT '', price DOUBLE DEFAULT 0, cost DOUBLE DEFAULT 0, user TEXT DEFAULT 'V', PRIMARY KEY(gid));
CREATE TABLE locations (gid TEXT PRIMARY KEY, name TEXT DEFAULT '', cynotor_name TEXT DEFAULT '', visible TEXT DEFAULT 'Y', owner TEXT DEFAULT 'V');
CREATE TABLE class_fitting (gid TEXT PRIMARY KEY, class TEXT DEFAULT '', fitting TEXT DEFAULT '');

INSERT INTO version (gid, date, components) VALUES ('V', '2025-01-01', '2025-01-01T00:00:00');
-- Pipe and part sizes: pipe_diameter/parts_diameter are the import codes ('00' none), map_max the largest Revit
-- diameter (inches) that maps to the size.
INSERT INTO sizes2 (id, imperial_desc, metric_desc, imperial_val, metric_val, pipe_diameter, parts_diameter, map_max) VALUES
  (1, '1/2', '15', 0.5, 15.0, '01', '01', 0.52), (2, '3/4', '20', 0.75, 20.0, '02', '02', 0.77), (3, '1', '25', 1.0, 25.0, '03', '03', 1.02), (4, '1 1/4', '32', 1.25, 32.0, '04', '04', 1.27),
  (5, '1 1/2', '40', 1.5, 40.0, '05', '05', 1.52), (7, '2', '50', 2.0, 50.0, '07', '07', 2.02), (8, '2 1/2', '65', 2.5, 65.0, '08', '08', 2.52), (9, '3', '80', 3.0, 80.0, '09', '09', 3.02),
  (10, '4', '100', 4.0, 100.0, '10', '10', 4.02), (11, '6', '150', 6.0, 150.0, '11', '11', 6.02), (12, '8', '200', 8.0, 200.0, '12', '12', 8.02), (30, '3/8', '10', 0.375, 10.0, '00', '30', 0);
INSERT INTO locations (gid, name, cynotor_name) VALUES ('Viking-Fabrication-Services', 'Viking Fabrication Services', '');
