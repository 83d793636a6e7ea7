-- The project tables of a vList project, "Warehouse 7", as an older program wrote it (before
-- schema version 1); a project file holds these beside the component tables of components.sql.
-- Welded line W1: two 2" schedule 10 pieces of 10' and 12' (one tee outlet on each) and one of
-- 15' with none, twice over; threaded line T1: a 1" piece of 8' with an elbow, and a 6" nipple;
-- hanger line H1: four clevis hangers on 2' rods, fabricated; loose: two caps; one listing error.
CREATE TABLE project (gid TEXT PRIMARY KEY, project_name TEXT DEFAULT '', project_number TEXT DEFAULT '', project_date TEXT DEFAULT '', area TEXT DEFAULT '', listed_by TEXT DEFAULT '',
  customer_id TEXT DEFAULT '', customer_name TEXT DEFAULT '', customer_phone TEXT DEFAULT '', contract_number TEXT DEFAULT '', po_number TEXT DEFAULT '', ship_to_job_name TEXT DEFAULT '',
  ship_to_customer_name TEXT DEFAULT '', ship_to_address TEXT DEFAULT '', ship_to_city_state_zip TEXT DEFAULT '', specific_location TEXT DEFAULT '', color_code TEXT DEFAULT '',
  packaging TEXT DEFAULT '', warehouse_code TEXT DEFAULT '', branch_code TEXT DEFAULT '', office_notes TEXT DEFAULT '', notes TEXT DEFAULT '', project_path TEXT DEFAULT '',
  input_center INTEGER DEFAULT 0, include_caps_plugs TEXT DEFAULT 'N', caps_min_length INTEGER DEFAULT 6, location_gid TEXT DEFAULT '');
CREATE TABLE WeldLines (gid TEXT PRIMARY KEY, line_name TEXT DEFAULT '', qty INTEGER DEFAULT 1, notes TEXT DEFAULT '', element_id INTEGER DEFAULT 0, pipe_type TEXT DEFAULT '', deleted_at TEXT);
CREATE TABLE WeldPieces (gid TEXT PRIMARY KEY, line_gid TEXT, piece_name TEXT DEFAULT '', section_id TEXT DEFAULT '', piece_id INTEGER, diameter_id INTEGER, color_name TEXT DEFAULT 'None',
  end_prep TEXT DEFAULT '', notes TEXT DEFAULT '', length DOUBLE DEFAULT 0, make_on TEXT DEFAULT 'N', element_id INTEGER DEFAULT 0, pipe_type TEXT DEFAULT '', pipe_type_gid TEXT, deleted_at TEXT);
CREATE TABLE WeldOutLets (gid TEXT PRIMARY KEY, weld_piece_gid TEXT, section_id TEXT DEFAULT '', piece_id INTEGER DEFAULT 0, outlet_id INTEGER, center_length DOUBLE DEFAULT 0, run_length DOUBLE DEFAULT 0,
  fitting_pos TEXT DEFAULT '', diameter_id INTEGER, notes TEXT DEFAULT '', make_on TEXT DEFAULT 'N', element_id INTEGER DEFAULT 0, component_gid TEXT, component_part_gid TEXT, import_size_class_name TEXT DEFAULT '', deleted_at TEXT);
CREATE TABLE ThreadLines (gid GUID PRIMARY KEY, line_name TEXT DEFAULT '', qty INTEGER DEFAULT 1, notes TEXT DEFAULT '', element_id INTEGER DEFAULT 0, deleted_at TEXT);
CREATE TABLE ThreadPieces (gid GUID PRIMARY KEY, line_gid GUID, piece_name TEXT DEFAULT '', section_id TEXT DEFAULT '', piece_id INTEGER, color_name TEXT DEFAULT 'None', end_prep TEXT DEFAULT '',
  length DOUBLE DEFAULT 0, notes TEXT DEFAULT '', pipe_type TEXT DEFAULT '', pipe_type_gid TEXT, component_gid TEXT DEFAULT '', component_part_gid TEXT DEFAULT '', diameter_id INTEGER, qty INTEGER DEFAULT 1,
  make_on TEXT DEFAULT '', import_size_class_name TEXT DEFAULT '', import_size_class_name_nobull TEXT DEFAULT '', element_id INTEGER DEFAULT 0, deleted_at TEXT);
CREATE TABLE HangerLines (id INTEGER, gid TEXT PRIMARY KEY, line_name TEXT DEFAULT '', qty INTEGER DEFAULT 1, hanger_kit_gid TEXT, element_id INTEGER DEFAULT 0, fabricate_hanger INTEGER DEFAULT 1,
  notes TEXT DEFAULT '', color_name TEXT DEFAULT 'None', user_modified INTEGER DEFAULT 0, import_diameter TEXT DEFAULT '', import_length TEXT DEFAULT '', deleted_at TEXT);
CREATE TABLE HangerParts (gid TEXT PRIMARY KEY, hanger_line_gid TEXT, part_gid TEXT DEFAULT '', component_gid TEXT DEFAULT '', qty INTEGER DEFAULT 1, notes TEXT DEFAULT '', length DOUBLE DEFAULT 0,
  length_str TEXT DEFAULT '', takeout_b DOUBLE DEFAULT 0, diameter_id INTEGER DEFAULT 0, d_code TEXT DEFAULT '', l_code TEXT DEFAULT '', deleted_at TEXT);
CREATE TABLE LooseParts (gid TEXT PRIMARY KEY, qty INTEGER DEFAULT 1, length DOUBLE DEFAULT 0, description TEXT DEFAULT '', part_number TEXT DEFAULT '', component_part_gid TEXT DEFAULT '',
  line_name TEXT DEFAULT '', element_id INTEGER DEFAULT 0, kit_gid TEXT DEFAULT '', notes TEXT DEFAULT '', origin TEXT DEFAULT '', gid_piece TEXT DEFAULT '', d_code TEXT DEFAULT '', l_code TEXT DEFAULT '', owner TEXT DEFAULT '');
CREATE TABLE messages (gid TEXT PRIMARY KEY, message TEXT DEFAULT '', eid INTEGER DEFAULT 0, element_id INTEGER DEFAULT 0, level INTEGER DEFAULT 0, line_name TEXT DEFAULT '', can_ignore INTEGER DEFAULT 0,
  line_gid TEXT DEFAULT '', table_name TEXT DEFAULT '', 'column' TEXT DEFAULT '');

INSERT INTO project (gid, project_name, project_number, project_date, listed_by, customer_name, po_number, location_gid)
  VALUES ('PRJ-1', 'Warehouse 7', '2417', '2025-03-10', 'R. Lind', 'Acme Sprinkler', 'PO-88', 'Viking-Fabrication-Services');
INSERT INTO WeldLines (gid, line_name, qty) VALUES ('0b0c6ad0-1d34-4f6e-9d8e-000000000001', 'W1', 2);
INSERT INTO WeldPieces (gid, line_gid, piece_id, diameter_id, end_prep, length, pipe_type_gid) VALUES
  ('0b0c6ad0-1d34-4f6e-9d8e-000000000011', '0b0c6ad0-1d34-4f6e-9d8e-000000000001', 1, 7, 'GG', 120, '00000000-0000-4000-8000-000000000001'),
  ('0b0c6ad0-1d34-4f6e-9d8e-000000000012', '0b0c6ad0-1d34-4f6e-9d8e-000000000001', 2, 7, 'GG', 144, '00000000-0000-4000-8000-000000000001'),
  ('0b0c6ad0-1d34-4f6e-9d8e-000000000013', '0b0c6ad0-1d34-4f6e-9d8e-000000000001', 3, 7, 'GG', 180, '00000000-0000-4000-8000-000000000001');
INSERT INTO WeldOutLets (gid, weld_piece_gid, outlet_id, center_length, run_length, fitting_pos, diameter_id, component_gid, component_part_gid) VALUES
  ('0b0c6ad0-1d34-4f6e-9d8e-000000000021', '0b0c6ad0-1d34-4f6e-9d8e-000000000011', 1, 60, 60, 'U', 3, '00000000-0000-4000-8000-000000000003', '00000000-0000-4000-8000-000000000010'),
  ('0b0c6ad0-1d34-4f6e-9d8e-000000000022', '0b0c6ad0-1d34-4f6e-9d8e-000000000012', 1, 72, 72, 'D', 3, '00000000-0000-4000-8000-000000000003', '00000000-0000-4000-8000-000000000010');
INSERT INTO ThreadLines (gid, line_name) VALUES ('0b0c6ad0-1d34-4f6e-9d8e-000000000031', 'T1');
INSERT INTO ThreadPieces (gid, line_gid, piece_id, end_prep, length, pipe_type_gid, component_gid, component_part_gid, diameter_id, make_on) VALUES
  ('0b0c6ad0-1d34-4f6e-9d8e-000000000041', '0b0c6ad0-1d34-4f6e-9d8e-000000000031', 1, 'TT', 96, '00000000-0000-4000-8000-000000000002', '00000000-0000-4000-8000-000000000004', '00000000-0000-4000-8000-000000000011', 3, 'Yes'),
  ('0b0c6ad0-1d34-4f6e-9d8e-000000000042', '0b0c6ad0-1d34-4f6e-9d8e-000000000031', 2, 'TT', 6, '00000000-0000-4000-8000-000000000002', '', '', 3, '');
INSERT INTO HangerLines (id, gid, line_name, qty, hanger_kit_gid) VALUES (1, '0b0c6ad0-1d34-4f6e-9d8e-000000000051', 'H1', 4, '00000000-0000-4000-8000-000000000006');
INSERT INTO HangerParts (gid, hanger_line_gid, part_gid, qty, length, diameter_id) VALUES
  ('0b0c6ad0-1d34-4f6e-9d8e-000000000061', '0b0c6ad0-1d34-4f6e-9d8e-000000000051', '00000000-0000-4000-8000-000000000013', 1, 0, 7),
  ('0b0c6ad0-1d34-4f6e-9d8e-000000000062', '0b0c6ad0-1d34-4f6e-9d8e-000000000051', '00000000-0000-4000-8000-000000000014', 1, 24, 30);
INSERT INTO LooseParts (gid, qty, description, part_number) VALUES ('0b0c6ad0-1d34-4f6e-9d8e-000000000071', 2, 'Cap 2" grooved', 'C-200');
INSERT INTO messages (gid, message, line_name) VALUES ('0b0c6ad0-1d34-4f6e-9d8e-000000000081', 'Outlet is too close to the pipe end', 'W1.2');
