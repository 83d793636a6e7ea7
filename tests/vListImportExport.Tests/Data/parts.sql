-- Parts and import mappings in the user's component database, that a project takes in when it
-- opens: 2" schedule 10 weld pipe and 1" schedule 40 thread pipe (the takeoff's pipe codes 10 and
-- 40), a 2" x 1" weld outlet, a valve, a 1" tee and a clevis hanger kit (a ring for the pipe and a
-- rod cut to the hanger's length), as Viking maps them.
INSERT INTO category (gid, name, type, e_type) VALUES ('T-Pipe', 'Pipe', 'PDB', 3), ('T-Fit', 'Fittings', 'F', 9), ('T-Hang', 'Hangers', 'H', 1);
INSERT INTO subcategory (gid, category_gid, name, short_name, type_code) VALUES ('T-Sch10', 'T-Pipe', 'Sch 10', 'S10', 3), ('T-Sch40', 'T-Pipe', 'Sch 40', 'S40', 13),
  ('T-Out', 'T-Fit', 'Outlets', 'WO', 14), ('T-Valves', 'T-Fit', 'Valves', 'V', 1030), ('T-Tees', 'T-Fit', 'Tees', 'T', 5), ('T-Kits', 'T-Hang', 'Clevis', 'CL', 500), ('T-Parts', 'T-Hang', 'Parts', 'HP', 1000);
INSERT INTO components (gid, subcategory_gid, name, component_type, pipe_length) VALUES ('T-Pipe10', 'T-Sch10', 'Sch 10 Black', 0, 252), ('T-Pipe40', 'T-Sch40', 'Sch 40 Black', 0, 252),
  ('T-Outlet', 'T-Out', 'Weld outlet', 2, 0), ('T-Valve', 'T-Valves', 'Gate valve', 1, 0), ('T-Tee', 'T-Tees', 'Tee', 1, 0), ('T-Clevis', 'T-Kits', 'Clevis hanger', 0, 0), ('T-Ring', 'T-Parts', 'Ring', 0, 0), ('T-Rod', 'T-Parts', 'Rod', 0, 0);
INSERT INTO components_pipe (gid, component_gid, size_id) VALUES ('T-Pipe10-2', 'T-Pipe10', 7), ('T-Pipe40-1', 'T-Pipe40', 3);
INSERT INTO components_parts (gid, component_gid, name, d1, d2) VALUES ('T-Outlet-2x1', 'T-Outlet', '2x1', 7, 3), ('T-Valve-2', 'T-Valve', '2', 7, 0), ('T-Tee-1', 'T-Tee', '1', 3, 3),
  ('T-Ring-2', 'T-Ring', '2', 7, 0), ('T-Rod-38', 'T-Rod', '3/8', 30, 0);
INSERT INTO components_hanger_kits (gid, component_gid, component_part_gid, d_code, l_code, qty) VALUES ('T-Clevis-Ring', 'T-Clevis', 'T-Ring-2', 'D1', '', 1), ('T-Clevis-Rod', 'T-Clevis', 'T-Rod-38', '', 'L1', 1);
INSERT INTO map_pipeType (gid, pipe_type, component_gid, owner, import_type) VALUES ('T-Map10', 'SCH 10', 'T-Pipe10', 'V', 'tyl'), ('T-Map40', 'SCH 40', 'T-Pipe40', 'V', 'tyl');
INSERT INTO map_parts (gid, component_part_gid, owner, tyl_desc) VALUES ('T-MapOutlet', 'T-Outlet-2x1', 'V', '2x1 WELD OUTLET'), ('T-MapValve', 'T-Valve-2', 'V', '2 GATE VALVE'), ('T-MapTee', 'T-Tee-1', 'V', '1 TEE');
INSERT INTO map_hangers (gid, hanger_code, hanger_code_tyl, component_gid, owner) VALUES ('T-MapClevis', '01', 'CLEVIS', 'T-Clevis', 'V');
UPDATE version SET date = '2030-01-01';
