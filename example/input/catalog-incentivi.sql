-- Test incentive services for the incentivi job (example database)
DELETE FROM tab_inc WHERE rowid IN ('ZT01', 'ZT02');
INSERT INTO tab_inc (rowid, tipo, descriz, euro) VALUES ('ZT01', 'P', 'SPIROMETRIA', 12.50), ('ZT02', 'P', 'ELETTROCARDIOGRAMMA', 20);
