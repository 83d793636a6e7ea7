-- A vList parts database as an older program wrote it (before schema version 1): the component
-- tables that the schema upgrades and the merge read and write.
CREATE TABLE version (gid TEXT PRIMARY KEY, date TEXT DEFAULT '', components TEXT DEFAULT '');
CREATE TABLE sizes2 (gid TEXT PRIMARY KEY, diameter DOUBLE DEFAULT 0, name TEXT DEFAULT '');
CREATE TABLE category (gid TEXT PRIMARY KEY, name TEXT, owner TEXT DEFAULT 'V', notes TEXT DEFAULT '', sort_order TEXT DEFAULT '', type TEXT DEFAULT '', available TEXT DEFAULT 'Y', e_type INTEGER DEFAULT 0, source TEXT DEFAULT '');
CREATE TABLE subcategory (gid TEXT PRIMARY KEY, category_gid TEXT, name TEXT, owner TEXT DEFAULT 'V', notes TEXT DEFAULT '', pipe_code INTEGER DEFAULT 0, encoded_part_number TEXT DEFAULT '', type_code INTEGER DEFAULT 0, short_name TEXT DEFAULT '', export_class TEXT DEFAULT '', sort_order TEXT DEFAULT '', source TEXT DEFAULT '', pressure_rating INTEGER DEFAULT 0);
CREATE TABLE components (gid TEXT PRIMARY KEY, subcategory_gid TEXT, name TEXT, owner TEXT DEFAULT 'V', notes TEXT DEFAULT '', short_name TEXT DEFAULT '', component_type INTEGER DEFAULT 0, fitting_id INTEGER DEFAULT 0, changed_gid TEXT DEFAULT '', id INTEGER, part_number TEXT DEFAULT '', alt_part_number TEXT DEFAULT '', encoded_part_number TEXT DEFAULT '', type_code INTEGER, pipe_length DOUBLE DEFAULT 0, image TEXT DEFAULT '', nipple_gid TEXT DEFAULT '', sort_order TEXT DEFAULT '', takeout_a DOUBLE DEFAULT 0, takeout_b DOUBLE DEFAULT 0, number_of_outlets INTEGER DEFAULT 0, group_code TEXT DEFAULT '', pipe_end_prep TEXT DEFAULT '');
CREATE TABLE components_fitpos (gid TEXT PRIMARY KEY, component_gid TEXT, position TEXT DEFAULT '');
CREATE TABLE components_pipe (gid TEXT PRIMARY KEY, component_gid TEXT, diameter DOUBLE DEFAULT 0, stock_length DOUBLE DEFAULT 0);
CREATE TABLE components_keypad (gid TEXT PRIMARY KEY, component_gid TEXT, 'group' TEXT DEFAULT '', desc TEXT DEFAULT '', key_default TEXT DEFAULT '', png_default TEXT DEFAULT '', owner TEXT DEFAULT 'V');
CREATE TABLE components_hanger_kits (gid TEXT PRIMARY KEY, component_gid TEXT, qty INTEGER DEFAULT 1, rod_code TEXT DEFAULT '');
CREATE TABLE components_parts_kits (gid TEXT DEFAULT '' UNIQUE, kit_gid TEXT DEFAULT '', qty INTEGER DEFAULT 1, length DOUBLE DEFAULT 0.0, desc TEXT DEFAULT '', part_number TEXT DEFAULT '', component_part_gid TEXT DEFAULT NULL, source TEXT DEFAULT '', d_code TEXT DEFAULT '', l_code TEXT DEFAULT '', owner TEXT DEFAULT '', PRIMARY KEY(gid));
CREATE TABLE components_parts (gid TEXT PRIMARY KEY, component_gid TEXT, diameter DOUBLE DEFAULT 0, desc TEXT DEFAULT '');
CREATE TABLE deleted_gids (gid TEXT PRIMARY KEY, table_name TEXT DEFAULT '', description TEXT DEFAULT '');
CREATE TABLE map (gid TEXT PRIMARY KEY, family_name TEXT DEFAULT '', type_name TEXT DEFAULT '', part_id INTEGER DEFAULT 0, component_gid TEXT DEFAULT '');
CREATE TABLE map_parts (gid TEXT PRIMARY KEY, component_gid TEXT DEFAULT '');
CREATE TABLE map_pipeType (gid TEXT PRIMARY KEY, pipe_type TEXT DEFAULT '', component_gid TEXT DEFAULT '');
CREATE TABLE map_hangers (gid TEXT PRIMARY KEY, hanger_code TEXT DEFAULT '', component_gid TEXT DEFAULT '');
CREATE TABLE part_numbers (gid TEXT PRIMARY KEY, component_gid TEXT DEFAULT '', component_part_gid TEXT DEFAULT '', location_gid TEXT DEFAULT '', part_number TEXT DEFAULT '', owner TEXT DEFAULT 'V', price DOUBLE DEFAULT 0, cost DOUBLE DEFAULT 0, weight DOUBLE DEFAULT 0, tyl_desc TEXT DEFAULT '');
CREATE TABLE part_numbers_labor (gid TEXT PRIMARY KEY, component_gid TEXT DEFAULT '', location_gid TEXT DEFAULT '', labor DOUBLE DEFAULT 0);
CREATE TABLE locations (gid TEXT PRIMARY KEY, name TEXT DEFAULT '', cynotor_name TEXT DEFAULT '', visible TEXT DEFAULT 'Y', owner TEXT DEFAULT 'V');
CREATE TABLE class_fitting (gid TEXT PRIMARY KEY, name TEXT DEFAULT '');

INSERT INTO version (gid, date, components) VALUES ('V', '2024-01-05', '2024-01-05T10:00:00');
INSERT INTO locations (gid, name, cynotor_name) VALUES ('Viking-Fabrication-Services', 'Viking Fabrication', ''), ('db8f2d27-bd39-4167-bcc4-66b85bf54454', 'Dallas, TX', '');
INSERT INTO category (gid, name) VALUES ('V-Pipe', 'Pipe'), ('V-Fit', 'Fittings');
INSERT INTO subcategory (gid, category_gid, name) VALUES ('V-Sch10', 'V-Pipe', 'Schedule 10'), ('V-Tee', 'V-Fit', 'Tees');
INSERT INTO components (gid, subcategory_gid, name, component_type) VALUES ('V-Sch10-2', 'V-Sch10', 'Sch 10 2"', 1), ('V-Tee-2', 'V-Tee', 'Tee 2"', 3);
INSERT INTO components_hanger_kits (gid, component_gid, rod_code) VALUES ('K-1', 'V-Tee-2', 'R3/8');
INSERT INTO part_numbers (gid, component_gid, location_gid, part_number, tyl_desc) VALUES ('P-1', 'V-Sch10-2', 'Viking-Fabrication-Services', '10-200', 'pipe');
INSERT INTO map (gid, family_name, type_name, component_gid) VALUES ('M-1', 'Pipe', 'Sch10', 'V-Sch10-2');
