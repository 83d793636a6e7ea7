-- A small vCalc project as vCalc writes it after a calculation: the tables and columns that the
-- report program reads, a supply feeding one cross main (N2) with two flowing sprinklers (S1, S2)
-- in the design area "Area A", and the results of that design area.
CREATE TABLE project (gid TEXT, name TEXT DEFAULT '', location TEXT DEFAULT '', date TEXT DEFAULT '', drawing_no TEXT DEFAULT '',
  designer_name TEXT DEFAULT '', contractor_name TEXT DEFAULT '', contractor_address TEXT DEFAULT '', contractor_phone TEXT DEFAULT '',
  authority TEXT DEFAULT '', occupancy TEXT DEFAULT '', system_type TEXT DEFAULT '', sprinkler_type TEXT DEFAULT '',
  sprinkler_density TEXT DEFAULT '', area TEXT DEFAULT '', coverage TEXT DEFAULT '', in_rack_demand TEXT DEFAULT '',
  remote_area_location TEXT DEFAULT '', water_source TEXT DEFAULT '', water_location TEXT DEFAULT '', water_date TEXT DEFAULT '',
  notes TEXT DEFAULT '', chart_notes TEXT DEFAULT '', project_path TEXT DEFAULT '', fittingStandard TEXT DEFAULT '',
  demand INTEGER DEFAULT 1, velocitypressure INTEGER DEFAULT 0, calctype INTEGER DEFAULT 0, fixedflows INTEGER DEFAULT 1,
  exclude_pump INTEGER DEFAULT 0, check_valve INTEGER DEFAULT 1, active_check_valve INTEGER DEFAULT 0, reverse_input INTEGER DEFAULT 1,
  calculation_iterations INTEGER DEFAULT 500, mass_system INTEGER DEFAULT 0, market INT DEFAULT 1, revit INTEGER DEFAULT 0,
  density DOUBLE DEFAULT 62.4, viscosity DOUBLE DEFAULT 1.0, shift_distance DOUBLE DEFAULT 0.0,
  checked_project_information INTEGER DEFAULT 1, checked_design_information INTEGER DEFAULT 1, checked_water_supply_information INTEGER DEFAULT 1,
  checked_contact_information INTEGER DEFAULT 1, checked_notes INTEGER DEFAULT 1, checked_flow_test_summary INTEGER DEFAULT 1,
  checked_supply_analysis INTEGER DEFAULT 1, checked_full_pipe_table INTEGER DEFAULT 1, checked_simple_pipe_table INTEGER DEFAULT 1,
  checked_eql_details INTEGER DEFAULT 1, checked_curve_details INTEGER DEFAULT 1);
CREATE TABLE src (id INTEGER PRIMARY KEY, node INTEGER, supply_name TEXT DEFAULT '', static_pressure DOUBLE, residual_pressure DOUBLE,
  residual_flow DOUBLE, hose_allowance DOUBLE, start_elevation DOUBLE DEFAULT 0, end_elevation DOUBLE DEFAULT 0,
  x DOUBLE DEFAULT 0, y DOUBLE DEFAULT 0, z DOUBLE DEFAULT 0);
CREATE TABLE node_names (id INTEGER PRIMARY KEY, node INTEGER, node_name TEXT, elevation DOUBLE DEFAULT 0, sprinkler INTEGER DEFAULT 0, significant INTEGER DEFAULT 0);
CREATE TABLE components (gid TEXT PRIMARY KEY, member_gid TEXT DEFAULT '', name TEXT, owner TEXT DEFAULT 'V', notes TEXT DEFAULT '',
  short_name TEXT DEFAULT '', component_type INTEGER, cfactor INTEGER DEFAULT 120, roughness DOUBLE DEFAULT 0.0018,
  check_valve INTEGER DEFAULT 0, fitting_id INTEGER DEFAULT 0, flex_min_distance DOUBLE DEFAULT 0, dry_pipe INTEGER DEFAULT 0);
CREATE TABLE sizes2 (id INTEGER PRIMARY KEY, imperial_desc TEXT, metric_desc TEXT, imperial_val DOUBLE, metric_val DOUBLE,
  internal_diameter DOUBLE, map_max DOUBLE, owner TEXT DEFAULT 'V', disablerow INTEGER DEFAULT 0);
CREATE TABLE eqlcurve (gid TEXT PRIMARY KEY, component_gid TEXT, size_id INTEGER, eql DOUBLE);
CREATE TABLE curves (gid TEXT PRIMARY KEY, eqlcurve_gid TEXT, x DOUBLE, y DOUBLE);
CREATE TABLE flex_lengths (id INTEGER PRIMARY KEY, imperial_desc TEXT, metric_desc TEXT, imperial_val DOUBLE, metric_val DOUBLE, owner TEXT DEFAULT 'V');
CREATE TABLE pipes (id INTEGER PRIMARY KEY, start INTEGER, end INTEGER, length DOUBLE, pipe_length DOUBLE, diameter DOUBLE,
  direction TEXT DEFAULT '', X DOUBLE DEFAULT 0, Y DOUBLE DEFAULT 0, Z DOUBLE DEFAULT 0, elevation DOUBLE DEFAULT 0,
  start_elevation DOUBLE DEFAULT 0, end_elevation DOUBLE DEFAULT 0, pipetype INTEGER DEFAULT 0, cfactor INTEGER DEFAULT 120,
  roughness DOUBLE DEFAULT 0.0018, curves TEXT DEFAULT '', eql DOUBLE DEFAULT 0, schedule_gid TEXT, size_id INTEGER,
  components TEXT DEFAULT '', components_ids TEXT DEFAULT '', check_valve INTEGER DEFAULT 0, flex_gid_len TEXT DEFAULT '',
  dry_pipe INTEGER DEFAULT 0);
CREATE TABLE pipes_results (pipes_id INTEGER, design_area_id INTEGER, flowdir INTEGER DEFAULT 1, real_flow DOUBLE, pf DOUBLE, pe DOUBLE,
  start_pressure DOUBLE, end_pressure DOUBLE, velocity DOUBLE, pump_effect DOUBLE DEFAULT 0, curve_effect DOUBLE DEFAULT 0,
  reynolds DOUBLE DEFAULT 0, dw_f DOUBLE DEFAULT 0);
CREATE TABLE pipes_simple (id INTEGER PRIMARY KEY, design_area_id INTEGER, start INTEGER, end INTEGER, schedule_gid TEXT, size_id INTEGER,
  diameter DOUBLE, c_factor INTEGER DEFAULT 120, components TEXT DEFAULT '', length DOUBLE, pipe_length DOUBLE, eql DOUBLE DEFAULT 0,
  flow DOUBLE, pf DOUBLE, pe DOUBLE, start_pressure DOUBLE, end_pressure DOUBLE, velocity DOUBLE, pump_effect DOUBLE DEFAULT 0,
  curve_effect DOUBLE DEFAULT 0, re DOUBLE DEFAULT 0, dw_f DOUBLE DEFAULT 0);
CREATE TABLE sprinklers (id INTEGER PRIMARY KEY, node INTEGER, name TEXT DEFAULT '', design_area_id INTEGER, kfactor DOUBLE,
  density DOUBLE DEFAULT 0.15, area DOUBLE DEFAULT 130, min_flow DOUBLE DEFAULT 0, min_pressure DOUBLE DEFAULT 7,
  real_flow DOUBLE, pressure DOUBLE);
CREATE TABLE design_areas (id INTEGER PRIMARY KEY, name TEXT, filled_region_id INTEGER DEFAULT 0, peaked INTEGER DEFAULT 0);
CREATE TABLE design_area_info (id INTEGER PRIMARY KEY, remote_area_location TEXT DEFAULT '', occupancy TEXT DEFAULT '',
  sprinkler_density REAL DEFAULT 0.0, area REAL DEFAULT 0.0, coverage REAL DEFAULT 0.0, sprinkler_type TEXT DEFAULT '',
  sprinkler_count TEXT DEFAULT '0', in_rack_demand TEXT DEFAULT '', hose_streams TEXT DEFAULT '0', system_type TEXT DEFAULT '',
  volume_dry TEXT DEFAULT '', water_date TEXT DEFAULT '', water_location TEXT DEFAULT '', water_source TEXT DEFAULT '', plot_image TEXT);
CREATE TABLE fixed_flows (id INTEGER PRIMARY KEY, node INTEGER, flow DOUBLE, pressure DOUBLE);
CREATE TABLE prv (id INTEGER PRIMARY KEY, node INTEGER, max_pressure DOUBLE);
CREATE TABLE messages (gid TEXT DEFAULT '' UNIQUE, eid INTEGER DEFAULT 0, message TEXT DEFAULT '', level INTEGER DEFAULT 0,
  table_name TEXT DEFAULT '', rec_id INTEGER DEFAULT -1, 'column' TEXT DEFAULT '', element_id INTEGER DEFAULT -1, url TEXT DEFAULT '');
CREATE TABLE all_peak_results (design_area_id INTEGER, source_id INTEGER, peak_iteration_id INTEGER, pressure DOUBLE, flow DOUBLE);
CREATE TABLE shift_peak_result_details (design_area_id INTEGER, peak_iteration_id INTEGER, pipe_id INTEGER, peak_length DOUBLE);
CREATE TABLE revit_peak_result_details (design_area_id INTEGER, peak_iteration_id INTEGER, sprinkler_id INTEGER, real_flow DOUBLE, pressure DOUBLE);
CREATE TABLE vikingScreenShots (id INTEGER PRIMARY KEY AUTOINCREMENT, designarea_id INTEGER, name TEXT, image TEXT, selected INTEGER DEFAULT 0);
CREATE TABLE version (components TEXT DEFAULT '', date TEXT DEFAULT '');

INSERT INTO project (gid, name, location, date, drawing_no, designer_name, contractor_name, contractor_address, contractor_phone, authority, notes)
  VALUES ('P-1', 'Warehouse 12', 'Springfield', '2025-04-02', 'FP-101', 'Dana Reyes', 'Acme Fire', '12 Mill Road', '555-0100', 'City FD', 'Wet system, one riser');
INSERT INTO src (node, supply_name, static_pressure, residual_pressure, residual_flow, hose_allowance) VALUES (1, 'City main', 80, 60, 1000, 250);
INSERT INTO node_names (node, node_name, sprinkler) VALUES (1, 'SRC', 0), (2, 'N2', 0), (3, 'S1', 1), (4, 'S2', 1);
INSERT INTO components (gid, name, short_name, component_type) VALUES ('SCH40', 'Schedule 40', '', 3), ('TEE', 'Tee', 'T', 1);
INSERT INTO sizes2 (id, imperial_desc, metric_desc, imperial_val, metric_val, internal_diameter, map_max)
  VALUES (1, '1"', '25 mm', 1.0, 25.0, 1.049, 1.2), (2, '2"', '50 mm', 2.0, 50.0, 2.067, 2.2);
INSERT INTO eqlcurve (gid, component_gid, size_id, eql) VALUES ('E-1', 'TEE', 1, 5.0), ('E-2', 'TEE', 2, 10.0);
INSERT INTO pipes (id, start, end, length, pipe_length, diameter, eql, schedule_gid, size_id, components, components_ids, start_elevation, end_elevation)
  VALUES (1, 1, 2, 30.0, 20.0, 2.067, 10.0, 'SCH40', 2, 'T', '1' || char(9) || 'TEE', 0, 10),
         (2, 2, 3, 12.0, 12.0, 1.049, 0, 'SCH40', 1, '', '', 10, 10),
         (3, 2, 4, 12.0, 12.0, 1.049, 0, 'SCH40', 1, '', '', 10, 10);
INSERT INTO pipes_results (pipes_id, design_area_id, real_flow, pf, pe, start_pressure, end_pressure, velocity)
  VALUES (1, 1, 60.0, 1.2, 4.33, 40.0, 34.47, 5.73), (2, 1, 30.0, 5.77, 0, 34.47, 28.7, 11.1), (3, 1, 30.0, 5.77, 0, 34.47, 28.7, 11.1);
INSERT INTO pipes_simple (design_area_id, start, end, schedule_gid, size_id, diameter, components, length, pipe_length, eql, flow, pf, pe, start_pressure, end_pressure, velocity)
  VALUES (1, 1, 2, 'SCH40', 2, 2.067, 'T', 30.0, 20.0, 10.0, 60.0, 1.2, 4.33, 40.0, 34.47, 5.73),
         (1, 2, 3, 'SCH40', 1, 1.049, '', 12.0, 12.0, 0, 30.0, 5.77, 0, 34.47, 28.7, 11.1),
         (1, 2, 4, 'SCH40', 1, 1.049, '', 12.0, 12.0, 0, 30.0, 5.77, 0, 34.47, 28.7, 11.1);
INSERT INTO sprinklers (node, name, design_area_id, kfactor, real_flow, pressure) VALUES (3, 'S1', 1, 5.6, 30.0, 28.7), (4, 'S2', 1, 5.6, 30.0, 28.7);
INSERT INTO design_areas (id, name) VALUES (1, 'Area A');
INSERT INTO design_area_info (id, remote_area_location, occupancy, sprinkler_density, area, coverage, sprinkler_type, sprinkler_count, system_type)
  VALUES (1, 'North bay', 'Ordinary Hazard 1', 0.15, 1500, 130, 'Upright', '2', 'Wet');
