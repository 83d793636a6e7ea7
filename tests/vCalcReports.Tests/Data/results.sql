-- A small vCalc project as vCalc leaves it after a calculation, written into a copy of the shipped
-- template (emptyProject.vdb): a supply feeding one cross main (N2) with two flowing sprinklers
-- (S1, S2) in the design area "Area A", the results of that design area and a logged message.
UPDATE project SET gid='P-1', name='Warehouse 12', location='Springfield', date='2025-04-02', drawing_no='FP-101', designer_name='Dana Reyes',
  contractor_name='Acme Fire', contractor_address='12 Mill Road', contractor_phone='555-0100', authority='City FD', notes='Wet system, one riser',
  demand=1, fixedflows=1, check_valve=1, mass_system=0, viscosity=1.0;
UPDATE src SET node=1, supply_name='City main', static_pressure=80, residual_pressure=60, residual_flow=1000, hose_allowance=250;
INSERT INTO node_names (node, node_name, sprinkler) VALUES (1, 'SRC', 0), (2, 'N2', 0), (3, 'S1', 1), (4, 'S2', 1);
INSERT INTO components (gid, name, short_name, component_type) VALUES ('SCH40', 'Schedule 40', '', 3), ('TEE', 'Tee', 'T', 1);
INSERT INTO sizes2 (id, imperial_desc, metric_desc, imperial_val, metric_val, internal_diameter, map_max)
  VALUES (1, '1"', '25 mm', 1.0, 25.0, 1.049, 1.2), (2, '2"', '50 mm', 2.0, 50.0, 2.067, 2.2);
INSERT INTO eqlcurve (gid, component_gid, size_id, eql) VALUES ('E-1', 'TEE', 1, 5.0), ('E-2', 'TEE', 2, 10.0);
INSERT INTO pipes (id, start, "end", length, pipe_length, diameter, eql, schedule_gid, size_id, components, components_ids, start_elevation, end_elevation)
  VALUES (1, 1, 2, 30.0, 20.0, 2.067, 10.0, 'SCH40', 2, 'T', '1' || char(9) || 'TEE', 0, 10),
         (2, 2, 3, 12.0, 12.0, 1.049, 0, 'SCH40', 1, '', '', 10, 10),
         (3, 2, 4, 12.0, 12.0, 1.049, 0, 'SCH40', 1, '', '', 10, 10);
INSERT INTO pipes_results (pipes_id, design_area_id, real_flow, pf, pe, start_pressure, end_pressure, velocity)
  VALUES (1, 1, 60.0, 1.2, 4.33, 40.0, 34.47, 5.73), (2, 1, 30.0, 5.77, 0, 34.47, 28.7, 11.1), (3, 1, 30.0, 5.77, 0, 34.47, 28.7, 11.1);
INSERT INTO pipes_simple (design_area_id, start, "end", schedule_gid, size_id, diameter, components, length, pipe_length, eql, flow, pf, pe, start_pressure, end_pressure, velocity)
  VALUES (1, 1, 2, 'SCH40', 2, 2.067, 'T', 30.0, 20.0, 10.0, 60.0, 1.2, 4.33, 40.0, 34.47, 5.73),
         (1, 2, 3, 'SCH40', 1, 1.049, '', 12.0, 12.0, 0, 30.0, 5.77, 0, 34.47, 28.7, 11.1),
         (1, 2, 4, 'SCH40', 1, 1.049, '', 12.0, 12.0, 0, 30.0, 5.77, 0, 34.47, 28.7, 11.1);
INSERT INTO sprinklers (node, name, design_area_id, kfactor, density, area, min_pressure, real_flow, pressure)
  VALUES (3, 'S1', 1, 5.6, 0.15, 130, 7, 30.0, 28.7), (4, 'S2', 1, 5.6, 0.15, 130, 7, 30.0, 28.7);
INSERT INTO design_areas (id, name) VALUES (1, 'Area A');
INSERT INTO design_area_info (id, remote_area_location, occupancy, sprinkler_density, area, coverage, sprinkler_type, sprinkler_count, system_type)
  VALUES (1, 'North bay', 'Ordinary Hazard 1', 0.15, 1500, 130, 'Upright', '2', 'Wet');
INSERT INTO messages (gid, eid, message, level, url) VALUES ('M-1', 36, 'Calculations not authorized', 2, '');
