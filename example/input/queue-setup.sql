-- Test data for the queue jobs (psql -f): two nations and an INAIL ASL, the user's back end in MilleNet.
INSERT INTO inail_nazionicittadinanze VALUES ('FR', 'FRANCIA', 'FRANCESE', 'Z110'), ('DE', 'GERMANIA', 'TEDESCA', 'Z112');
INSERT INTO inail_istatasl VALUES ('058091', '120201');
INSERT INTO millenet_utenti VALUES ('QUMED01', 'RSSMRA60A01H501U', '127.0.0.1', 'backend_test', 5432, 'backend', 'backend', '120');
INSERT INTO users_accessi_pubblici VALUES ('QUMED01', 'AFT1'), ('QUINF01', 'AFT1');
