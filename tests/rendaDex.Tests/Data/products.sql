-- caa_products.vdb: the parts catalogue that the bill of materials reads (a few rows).
CREATE TABLE obneniaOxeo (partnumber TEXT, description TEXT, qty TEXT, sort INTEGER, category TEXT, sub TEXT);
INSERT INTO obneniaOxeo VALUES ('nozzles', 'Nozzle', '1', 10, 'nozzle', '');
INSERT INTO obneniaOxeo VALUES ('28634', 'Discharge hose PR', '1', 20, 'dischargehose', 'PR');
INSERT INTO obneniaOxeo VALUES ('26001', 'Door sign', '1', 30, 'parts', '');
INSERT INTO obneniaOxeo VALUES ('25012', '2" NPT Pressure Reducer', '1', 40, 'reducer50', '300');
CREATE TABLE obnenia1230 (partnumber TEXT, description TEXT, category TEXT, sub TEXT, size TEXT);
