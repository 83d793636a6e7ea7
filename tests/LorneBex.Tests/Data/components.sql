-- A vList parts database as an older program wrote it (before schema version 1): the component
-- tables that the schema upgrades, the merge, the cut optimizer and the reports read. Its parts:
-- schedule 10 pipe (welded, 21' stock) and schedule 40 pipe (threaded, 21' stock) in 1" and 2",
-- a welded tee outlet, a threaded elbow, a clevis hanger kit with its rod, and a cap.
CREATE TABLE version (gid TEXT PRIMARY KEY, date TEXT DEFAULT '', components TEXT DEFAULT '');
CREATE TABLE sizes2 (gid TEXT, id INTEGER PRIMARY KEY, imperial_desc TEXT, metric_desc TEXT, imperial_val DOUBLE, metric_val DOUBLE);
CREATE TABLE category (gid TEXT PRIMARY KEY, name TEXT, owner TEXT DEFAULT 'V', notes TEXT DEFAULT '', sort_order TEXT DEFAULT '', type TEXT DEFAULT '', available TEXT DEFAULT 'Y', e_type INTEGER DEFAULT 0, source TEXT DEFAULT '');
CREATE TABLE subcategory (gid TEXT PRIMARY KEY, category_gid TEXT, name TEXT, owner TEXT DEFAULT 'V', notes TEXT DEFAULT '', pipe_code INTEGER DEFAULT 0, encoded_part_number TEXT DEFAULT '', type_code INTEGER DEFAULT 0, short_name TEXT DEFAULT '', export_class TEXT DEFAULT '', sort_order TEXT DEFAULT '', source TEXT DEFAULT '', pressure_rating INTEGER DEFAULT 0);
CREATE TABLE components (gid TEXT PRIMARY KEY, subcategory_gid TEXT, name TEXT, owner TEXT DEFAULT 'V', notes TEXT DEFAULT '', short_name TEXT DEFAULT '', component_type INTEGER DEFAULT 0, fitting_id INTEGER DEFAULT 0, changed_gid TEXT DEFAULT '', id INTEGER, part_number TEXT DEFAULT '', alt_part_number TEXT DEFAULT '', encoded_part_number TEXT DEFAULT '', type_code INTEGER, pipe_length DOUBLE DEFAULT 0, image TEXT DEFAULT '', nipple_gid TEXT DEFAULT '', sort_order TEXT DEFAULT '', takeout_a DOUBLE DEFAULT 0, takeout_b DOUBLE DEFAULT 0, number_of_outlets INTEGER DEFAULT 0, group_code TEXT DEFAULT '', pipe_end_prep TEXT DEFAULT '');
CREATE TABLE components_fitpos (key TEXT PRIMARY KEY, keypad TEXT DEFAULT '', sdesc TEXT DEFAULT '', ldesc TEXT DEFAULT '', user_ldesc TEXT DEFAULT '', user_sdesc TEXT DEFAULT '');
CREATE TABLE components_pipe (gid TEXT PRIMARY KEY, component_gid TEXT, size_id INTEGER, length DOUBLE DEFAULT 0);
CREATE TABLE components_keypad (gid TEXT PRIMARY KEY, component_gid TEXT, 'group' TEXT DEFAULT '', desc TEXT DEFAULT '', key_default TEXT DEFAULT '', key_defined TEXT DEFAULT '', png_default TEXT DEFAULT '', png_defined TEXT DEFAULT '', owner TEXT DEFAULT 'V');
CREATE TABLE components_hanger_kits (gid TEXT PRIMARY KEY, component_gid TEXT, qty INTEGER DEFAULT 1, rod_code TEXT DEFAULT '');
CREATE TABLE components_parts_kits (gid TEXT DEFAULT '' UNIQUE, kit_gid TEXT DEFAULT '', qty INTEGER DEFAULT 1, length DOUBLE DEFAULT 0.0, desc TEXT DEFAULT '', part_number TEXT DEFAULT '', component_part_gid TEXT DEFAULT NULL, source TEXT DEFAULT '', d_code TEXT DEFAULT '', l_code TEXT DEFAULT '', owner TEXT DEFAULT '', PRIMARY KEY(gid));
CREATE TABLE components_parts (gid TEXT PRIMARY KEY, component_gid TEXT, name TEXT DEFAULT '', short_name TEXT DEFAULT '', d1 INTEGER DEFAULT 0, d2 INTEGER DEFAULT 0, d3 INTEGER DEFAULT 0, d4 INTEGER DEFAULT 0, length DOUBLE DEFAULT 0, available TEXT DEFAULT 'Y', is_close_nipple INTEGER DEFAULT 0, owner TEXT DEFAULT 'V');
CREATE TABLE deleted_gids (gid TEXT PRIMARY KEY, table_name TEXT DEFAULT '', description TEXT DEFAULT '');
CREATE TABLE map (gid TEXT PRIMARY KEY, family_name TEXT DEFAULT '', type_name TEXT DEFAULT '', part_id INTEGER DEFAULT 0, component_gid TEXT DEFAULT '');
CREATE TABLE map_parts (gid TEXT PRIMARY KEY, component_gid TEXT DEFAULT '');
CREATE TABLE map_pipeType (gid TEXT PRIMARY KEY, pipe_type TEXT DEFAULT '', component_gid TEXT DEFAULT '');
CREATE TABLE map_hangers (gid TEXT PRIMARY KEY, hanger_code TEXT DEFAULT '', component_gid TEXT DEFAULT '');
CREATE TABLE part_numbers (gid TEXT PRIMARY KEY, component_gid TEXT DEFAULT '', component_part_gid TEXT DEFAULT '', location_gid TEXT DEFAULT '', part_number TEXT DEFAULT '', size TEXT DEFAULT '', class_name TEXT DEFAULT '', owner TEXT DEFAULT 'V', price DOUBLE DEFAULT 0, cost DOUBLE DEFAULT 0, weight DOUBLE DEFAULT 0, tyl_desc TEXT DEFAULT '');
CREATE TABLE part_numbers_labor (gid TEXT PRIMARY KEY, component_gid TEXT DEFAULT '', location_gid TEXT DEFAULT '', labor DOUBLE DEFAULT 0, d1 INTEGER DEFAULT 0, schedule TEXT DEFAULT '', cost DOUBLE DEFAULT 0);
CREATE TABLE locations (gid TEXT PRIMARY KEY, name TEXT DEFAULT '', cynotor_name TEXT DEFAULT '', visible TEXT DEFAULT 'Y', owner TEXT DEFAULT 'V');
CREATE TABLE class_fitting (gid TEXT PRIMARY KEY, name TEXT DEFAULT '');

INSERT INTO version (gid, date, components) VALUES ('V', '2024-01-05', '2024-01-05T10:00:00');
INSERT INTO sizes2 (gid, id, imperial_desc, metric_desc, imperial_val, metric_val) VALUES ('S-3', 3, '1', '25', 1.0, 25.0), ('S-7', 7, '2', '50', 2.0, 50.0), ('S-30', 30, '3/8', '10', 0.375, 10.0);
INSERT INTO locations (gid, name, cynotor_name) VALUES ('Viking-Fabrication-Services', 'Viking Fabrication', ''), ('db8f2d27-bd39-4167-bcc4-66b85bf54454', 'Dallas, TX', '');
INSERT INTO category (gid, name, type, e_type) VALUES ('V-Pipe', 'Pipe', 'Sch', 1), ('V-Fit', 'Fittings', '', 3), ('V-Hang', 'Hangers', '', 5);
INSERT INTO subcategory (gid, category_gid, name, short_name) VALUES ('V-Sch10', 'V-Pipe', '10', 'S10'), ('V-Sch40', 'V-Pipe', '40', 'S40'), ('V-Tee', 'V-Fit', 'Tees', 'GR'), ('V-Elb', 'V-Fit', 'Elbows', 'TH'), ('V-Cap', 'V-Fit', 'Caps', 'GR'), ('V-Kits', 'V-Hang', 'Clevis', 'CL');
INSERT INTO components (gid, subcategory_gid, name, component_type, pipe_length, pipe_end_prep, nipple_gid) VALUES
  ('00000000-0000-4000-8000-000000000001', 'V-Sch10', 'Sch 10 Black', 0, 252, 'GG', ''), ('00000000-0000-4000-8000-000000000002', 'V-Sch40', 'Sch 40 Black', 0, 252, 'TT', '00000000-0000-4000-8000-000000000015'),
  ('00000000-0000-4000-8000-000000000003', 'V-Tee', 'Tee', 2, 0, '', ''), ('00000000-0000-4000-8000-000000000004', 'V-Elb', 'Elbow 90', 1, 0, '', ''), ('00000000-0000-4000-8000-000000000005', 'V-Cap', 'Cap', 5, 0, '', ''),
  ('00000000-0000-4000-8000-000000000006', 'V-Kits', 'Clevis hanger', 0, 0, '', ''), ('00000000-0000-4000-8000-000000000007', 'V-Kits', 'All thread rod', 3, 120, '', ''),
  ('00000000-0000-4000-8000-000000000015', 'V-Sch40', 'Nipple Sch 40', 7, 0, 'TT', '');
INSERT INTO components_pipe (gid, component_gid, size_id) VALUES ('00000000-0000-4000-8000-000000000008', '00000000-0000-4000-8000-000000000001', 7), ('00000000-0000-4000-8000-000000000009', '00000000-0000-4000-8000-000000000002', 3);
INSERT INTO components_parts (gid, component_gid, name, d1, d2, length) VALUES ('00000000-0000-4000-8000-000000000010', '00000000-0000-4000-8000-000000000003', '2x1', 7, 3, 0), ('00000000-0000-4000-8000-000000000011', '00000000-0000-4000-8000-000000000004', '1', 3, 0, 0), ('00000000-0000-4000-8000-000000000012', '00000000-0000-4000-8000-000000000005', '2', 7, 0, 0), ('00000000-0000-4000-8000-000000000013', '00000000-0000-4000-8000-000000000006', '2', 7, 0, 0), ('00000000-0000-4000-8000-000000000014', '00000000-0000-4000-8000-000000000007', '3/8', 30, 0, 120), ('00000000-0000-4000-8000-000000000016', '00000000-0000-4000-8000-000000000015', '1x6', 3, 0, 6);
INSERT INTO components_fitpos (key, ldesc) VALUES ('U', 'Up'), ('D', 'Down');
INSERT INTO components_keypad (gid, component_gid, png_default) VALUES ('K-CL', '00000000-0000-4000-8000-000000000006', 'clevis.png');
INSERT INTO components_hanger_kits (gid, component_gid, rod_code) VALUES ('K-1', '00000000-0000-4000-8000-000000000006', 'R3/8');
INSERT INTO part_numbers (gid, component_part_gid, location_gid, part_number, tyl_desc) VALUES
  ('PN-1', '00000000-0000-4000-8000-000000000008', 'Viking-Fabrication-Services', '10-200', 'pipe'), ('PN-2', '00000000-0000-4000-8000-000000000009', 'Viking-Fabrication-Services', '40-100', ''),
  ('PN-3', '00000000-0000-4000-8000-000000000010', 'Viking-Fabrication-Services', 'T-201', ''), ('PN-4', '00000000-0000-4000-8000-000000000011', 'Viking-Fabrication-Services', 'E-100', ''),
  ('PN-5', '00000000-0000-4000-8000-000000000013', 'Viking-Fabrication-Services', 'CL-200', ''), ('PN-6', '00000000-0000-4000-8000-000000000014', 'Viking-Fabrication-Services', 'R-038', '');
INSERT INTO map (gid, family_name, type_name, component_gid) VALUES ('M-1', 'Pipe', 'Sch10', '00000000-0000-4000-8000-000000000001');
