-- empty.vdb, the template that a new vList project is copied from, is viking_parts.sql (the
-- component tables) followed by this script: the project tables in their first form and the one
-- project row. The program's schema upgrade (run by the merge, vMerge) adds the later columns and
-- tables when the project is first opened.
CREATE TABLE project (gid TEXT PRIMARY KEY, project_name TEXT DEFAULT '', project_number TEXT DEFAULT '', project_date TEXT DEFAULT '', area TEXT DEFAULT '', listed_by TEXT DEFAULT '',
  customer_id TEXT DEFAULT '', customer_name TEXT DEFAULT '', customer_phone TEXT DEFAULT '', contract_number TEXT DEFAULT '', po_number TEXT DEFAULT '', ship_to_job_name TEXT DEFAULT '',
  ship_to_customer_name TEXT DEFAULT '', ship_to_address TEXT DEFAULT '', ship_to_city_state_zip TEXT DEFAULT '', specific_location TEXT DEFAULT '', color_code TEXT DEFAULT '',
  packaging TEXT DEFAULT '', warehouse_code TEXT DEFAULT '', branch_code TEXT DEFAULT '', office_notes TEXT DEFAULT '', notes TEXT DEFAULT '', project_path TEXT DEFAULT '',
  input_center INTEGER DEFAULT 0, include_caps_plugs TEXT DEFAULT 'N', caps_min_length INTEGER DEFAULT 6, location_gid TEXT DEFAULT 'Viking-Fabrication-Services', market INTEGER DEFAULT 0, project_source TEXT DEFAULT '');
CREATE TABLE WeldLines (id INTEGER PRIMARY KEY AUTOINCREMENT, gid TEXT UNIQUE, line_name TEXT DEFAULT '', qty INTEGER DEFAULT 1, notes TEXT DEFAULT '', element_id INTEGER DEFAULT 0, pipe_type TEXT DEFAULT '', deleted_at TEXT);
CREATE TABLE WeldPieces (id INTEGER PRIMARY KEY AUTOINCREMENT, gid TEXT UNIQUE, line_gid TEXT, piece_name TEXT DEFAULT '', section_id TEXT DEFAULT '', piece_id INTEGER, diameter_id INTEGER, color_name TEXT DEFAULT 'None',
  end_prep TEXT DEFAULT '', notes TEXT DEFAULT '', length DOUBLE DEFAULT 0, make_on TEXT DEFAULT 'N', element_id INTEGER DEFAULT 0, pipe_type TEXT DEFAULT '', pipe_type_gid TEXT DEFAULT '', import_type TEXT DEFAULT '', owner TEXT DEFAULT '', deleted_at TEXT);
CREATE TABLE WeldOutLets (id INTEGER PRIMARY KEY AUTOINCREMENT, gid TEXT UNIQUE, weld_piece_gid TEXT, pipe_element_id INTEGER DEFAULT 0, section_id TEXT DEFAULT '', piece_id INTEGER DEFAULT 0, outlet_id INTEGER, name TEXT DEFAULT '',
  type_code INTEGER DEFAULT 0, fitting_id INTEGER DEFAULT 0, center_length DOUBLE DEFAULT 0, run_length DOUBLE DEFAULT 0, length DOUBLE DEFAULT 0, fitting_pos TEXT DEFAULT '', d1 INTEGER DEFAULT 0, d2 INTEGER DEFAULT 0, d3 INTEGER DEFAULT 0, d4 INTEGER DEFAULT 0, diameter_id INTEGER, notes TEXT DEFAULT '',
  make_on TEXT DEFAULT 'N', element_id INTEGER DEFAULT 0, component_gid TEXT, component_part_gid TEXT, import_size_class_name TEXT DEFAULT '', import_size_class_name_nobull TEXT DEFAULT '', deleted_at TEXT);
CREATE TABLE ThreadLines (id INTEGER PRIMARY KEY AUTOINCREMENT, gid TEXT UNIQUE, line_name TEXT DEFAULT '', qty INTEGER DEFAULT 1, notes TEXT DEFAULT '', element_id INTEGER DEFAULT 0, pipe_type TEXT DEFAULT '', deleted_at TEXT);
CREATE TABLE ThreadPieces (id INTEGER PRIMARY KEY AUTOINCREMENT, gid TEXT UNIQUE, line_gid TEXT, piece_name TEXT DEFAULT '', section_id TEXT DEFAULT '', piece_id INTEGER, color_name TEXT DEFAULT 'None', end_prep TEXT DEFAULT '',
  length DOUBLE DEFAULT 0, notes TEXT DEFAULT '', pipe_type TEXT DEFAULT '', component_gid TEXT DEFAULT '', component_part_gid TEXT DEFAULT '', diameter_id INTEGER, d1 INTEGER DEFAULT 0, qty INTEGER DEFAULT 1,
  make_on TEXT DEFAULT '', size_class_name TEXT DEFAULT '', import_size_class_name TEXT DEFAULT '', import_size_class_name_nobull TEXT DEFAULT '', import_type TEXT DEFAULT '', owner TEXT DEFAULT '', element_id INTEGER DEFAULT 0, pipe_type_gid TEXT DEFAULT '', deleted_at TEXT);
CREATE TABLE HangerLines (id INTEGER PRIMARY KEY AUTOINCREMENT, gid TEXT UNIQUE, line_name TEXT DEFAULT '', qty INTEGER DEFAULT 1, hanger_kit_gid TEXT, element_id INTEGER DEFAULT 0, fabricate_hanger INTEGER DEFAULT 1,
  notes TEXT DEFAULT '', color_name TEXT DEFAULT 'None', user_modified INTEGER DEFAULT 0, import_diameter DOUBLE DEFAULT 0, import_length DOUBLE DEFAULT 0, import_length_type TEXT DEFAULT '', deleted_at TEXT);
CREATE TABLE HangerParts (id INTEGER PRIMARY KEY AUTOINCREMENT, gid TEXT UNIQUE, hanger_line_gid TEXT, part_gid TEXT DEFAULT '', component_gid TEXT DEFAULT '', qty INTEGER DEFAULT 1, notes TEXT DEFAULT '', length DOUBLE DEFAULT 0,
  length_str TEXT DEFAULT '', takeout_a DOUBLE DEFAULT 0, takeout_b DOUBLE DEFAULT 0, diameter_id INTEGER DEFAULT 0, d_code TEXT DEFAULT '', l_code TEXT DEFAULT '', deleted_at TEXT, color_name TEXT DEFAULT 'None');
CREATE TABLE LooseParts (gid TEXT PRIMARY KEY, qty INTEGER DEFAULT 1, length DOUBLE DEFAULT 0, description TEXT DEFAULT '', part_number TEXT DEFAULT '', revit_family TEXT DEFAULT '', element_id INTEGER DEFAULT 0);
CREATE TABLE messages (gid TEXT PRIMARY KEY, message TEXT DEFAULT '', eid INTEGER DEFAULT 0, element_id INTEGER DEFAULT 0, level INTEGER DEFAULT 0, line_name TEXT DEFAULT '', can_ignore INTEGER DEFAULT 0,
  line_gid TEXT DEFAULT '', table_name TEXT DEFAULT '', 'column' TEXT DEFAULT '', family_name TEXT DEFAULT '', fitting_name TEXT DEFAULT '', hidden TEXT DEFAULT 'N');
CREATE TABLE stops (gid TEXT PRIMARY KEY, name TEXT DEFAULT '', element_id INTEGER DEFAULT 0);
CREATE TABLE fabrication (id INTEGER PRIMARY KEY AUTOINCREMENT, gid TEXT UNIQUE, part_gid TEXT DEFAULT '', piece_gid TEXT DEFAULT '', line_gid TEXT DEFAULT '', line_name TEXT DEFAULT '', qty INTEGER DEFAULT 1, revit_family TEXT DEFAULT '',
  revit_typename TEXT DEFAULT '', notes TEXT DEFAULT '', element_id INTEGER DEFAULT 0, 'column' TEXT DEFAULT '', table_name TEXT DEFAULT '', dimensions TEXT DEFAULT '');
-- The ISP drop tables as vMerge.alterTables creates them.
CREATE TABLE 'ISPDropLines' ( 'id' INTEGER, 'gid' Text DEFAULT '' UNIQUE, 'line_name' TEXT DEFAULT '', 'qty' INTEGER DEFAULT 1, 'notes' TEXT DEFAULT '', 'element_id' INTEGER DEFAULT 0, 'pipe_type' TEXT DEFAULT '',
  'deleted_at' TEXT, 'fabricate' INTEGER DEFAULT '1', PRIMARY KEY('id' AUTOINCREMENT) );
CREATE TABLE 'ISPDropPieces' ( 'id' INTEGER DEFAULT 0, 'gid' TEXT DEFAULT '', 'line_gid' TEXT DEFAULT '', 'piece_name' TEXT DEFAULT '', 'section_id' TEXT DEFAULT '', 'piece_id' INTEGER DEFAULT 0,
  'color_name' TEXT DEFAULT '', 'end_prep' TEXT DEFAULT '', 'notes' TEXT DEFAULT '', 'length' REAL DEFAULT 0, 'pipe_type_gid' TEXT DEFAULT '', 'component_gid' TEXT DEFAULT '', 'component_part_gid' TEXT DEFAULT '',
  'diameter_id' INTEGER DEFAULT 0, 'd1' INTEGER DEFAULT 0, 'd2' INTEGER DEFAULT 0, 'd3' INTEGER DEFAULT 0, 'd4' INTEGER DEFAULT 0, 'make_on' TEXT DEFAULT 'N', 'element_id' INTEGER DEFAULT 0,
  'import_size_class_name' TEXT DEFAULT '', 'import_size_class_name_nobull' TEXT DEFAULT '', 'qty' INTEGER DEFAULT 1, 'deleted_at' TEXT, 'pipe_type' TEXT, PRIMARY KEY('id' AUTOINCREMENT) );
CREATE TABLE trace (date_time TEXT DEFAULT '', type TEXT DEFAULT '', trace TEXT DEFAULT '');
-- The staging tables that the .lanvozo import reads the exchange file's MainData, LineData and
-- HangerData into (LANVOZO.mainData, lineData, hangerData), before the mapping pages and the
-- project's lines read them.
CREATE TABLE lanvozo_mainData (section_id TEXT DEFAULT '', piece_id INTEGER DEFAULT 0, outlet_id INTEGER DEFAULT 0, ref_num TEXT DEFAULT '', break_mark TEXT DEFAULT '', length DOUBLE DEFAULT 0,
  length_raw TEXT DEFAULT '', length_str TEXT DEFAULT '', fitting TEXT DEFAULT '', fitting_sizes TEXT DEFAULT '', fitting_pos TEXT DEFAULT '', diameter DOUBLE DEFAULT 0, diameter_raw TEXT DEFAULT '',
  diameter_str TEXT DEFAULT '', color_code TEXT DEFAULT '', pipe_type TEXT DEFAULT '', end_prep TEXT DEFAULT '', coupling TEXT DEFAULT '', coupling_end TEXT DEFAULT '', num_dups TEXT DEFAULT '', extra1 TEXT DEFAULT '');
CREATE TABLE lanvozo_lineData (section_id TEXT DEFAULT '', piece_id INTEGER DEFAULT 0, outlet_id INTEGER DEFAULT 0, ref_num TEXT DEFAULT '', break_mark TEXT DEFAULT '', length DOUBLE DEFAULT 0,
  length_raw TEXT DEFAULT '', length_str TEXT DEFAULT '', fitting TEXT DEFAULT '', fitting_sizes TEXT DEFAULT '', fitting_pos TEXT DEFAULT '', diameter DOUBLE DEFAULT 0, diameter_raw TEXT DEFAULT '',
  diameter_str TEXT DEFAULT '', color_code TEXT DEFAULT '', pipe_type TEXT DEFAULT '', end_prep TEXT DEFAULT '', num_dups TEXT DEFAULT '', qty INTEGER DEFAULT 1, extra1 TEXT DEFAULT '');
CREATE TABLE lanvozo_hangerData (section_id TEXT DEFAULT '', ref_num TEXT DEFAULT '', quan INTEGER DEFAULT 0, code TEXT DEFAULT '', size DOUBLE DEFAULT 0, size_str TEXT DEFAULT '', size_raw TEXT DEFAULT '',
  dim DOUBLE DEFAULT 0, dim_str TEXT DEFAULT '', dim_raw TEXT DEFAULT '', dim_type TEXT DEFAULT '', note TEXT DEFAULT '', num_dups TEXT DEFAULT '', extra1 TEXT DEFAULT '', color_code TEXT DEFAULT '');
CREATE TABLE mappings (family_name TEXT DEFAULT '', type_name TEXT DEFAULT '', part_id INTEGER DEFAULT 0, component_gid TEXT DEFAULT '', in_use TEXT DEFAULT 'Y');

INSERT INTO project (gid) VALUES ('project');
