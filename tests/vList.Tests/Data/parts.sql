-- Parts added to the user's component database, that a project takes in when it opens: 2"
-- schedule 10 and 40 welded pipe (21' stock), the first mapped from the Revit pipe type "Sch10", a grooved
-- coupling for it and a welded 2" x 1" outlet.
INSERT INTO category (gid, name, type, e_type) VALUES ('T-Pipe', 'Pipe', 'PDB', 3), ('T-Weld', 'Weld', '', 9);
INSERT INTO subcategory (gid, category_gid, name, short_name, type_code) VALUES ('T-Sch10', 'T-Pipe', 'Sch 10', 'S10', 3), ('T-Out', 'T-Weld', 'Outlets', 'WO', 14), ('T-Coup', 'T-Weld', 'Couplings', 'GR', 15);
INSERT INTO components (gid, subcategory_gid, name, component_type, pipe_length, pipe_end_prep) VALUES
  ('T-Pipe10', 'T-Sch10', 'Sch 10 Black', 0, 252, 'GG'), ('T-Pipe40', 'T-Sch10', 'Sch 40 Black', 0, 252, 'GG'), ('T-Tee', 'T-Out', 'Welded outlet', 2, 0, ''), ('T-Coupling', 'T-Coup', 'Coupling', 1, 0, '');
INSERT INTO components_pipe (gid, component_gid, size_id) VALUES ('T-Pipe10-2', 'T-Pipe10', 7);
INSERT INTO components_parts (gid, component_gid, name, d1, d2) VALUES ('T-Tee-2x1', 'T-Tee', '2x1', 7, 3), ('T-Coupling-2', 'T-Coupling', '2', 7, 0);
INSERT INTO map (gid, family_name, type_name, component_gid) VALUES ('T-Map', 'Pipe', 'Sch10', 'T-Pipe10');
UPDATE version SET date = '2030-01-01';
