-- Test patients for net-search (psql -f, repeatable), on the AFT1 network of queue-setup.sql (QUMED01 and QUINF01,
-- users saved with user-put example/input/queue-users.json). AFT1 is a type 2 network: whoever lacks the AFT
-- consent (autorizzazioni type 'consenso_aft') has privacy -1.
--   ...01 ROSSI MARIO of QUINF01, SSN, AFT consent given (privacy 4)
--   ...02 ROSSI LAURA of QUINF01, not SSN (left out of the network search)
--   ...03 ROSSINI PAOLO of QUINF01, deceased (left out of the network search)
--   ...04 ROSSI MARCO of QUMED01, not SSN (mine: found)
--   ...05 ROSSI GINO of QUEXT01, doctor outside the network (never)
--   ...06 ROSSETTI ANNA of QUINF01, SSN, no AFT consent (privacy -1)
DELETE FROM autorizzazioni WHERE codice LIKE 'NETPAZ%';
DELETE FROM nos_002 WHERE codice LIKE 'NETPAZ%';
DELETE FROM pazienti WHERE codice LIKE 'NETPAZ%';
DELETE FROM users WHERE userid = 'QUEXT01';
DELETE FROM accessi_pubblici WHERE accesso_pubblico = 'AFT1';
INSERT INTO accessi_pubblici VALUES ('AFT1', '2');
INSERT INTO users (userid, nomepass, cognomeuser, nomeuser, ut_cf) VALUES ('QUEXT01', 'verdi', 'Verdi', 'Carlo', 'VRDCRL55A01F205X');
INSERT INTO pazienti (codice, cognome, nome, codice_fiscale, nascita, pa_convenzione, decesso, data_upd, time_last) VALUES
  ('NETPAZ0000000000000001', 'ROSSI', 'MARIO', 'RSSMRA50A01H501A', '1950-01-01', 'S', NULL, now(), now()),
  ('NETPAZ0000000000000002', 'ROSSI', 'LAURA', 'RSSLRA62B41H501B', '1962-02-01', 'P', NULL, now(), now()),
  ('NETPAZ0000000000000003', 'ROSSINI', 'PAOLO', 'RSSPLA40C01H501C', '1940-03-01', 'S', '2024-01-10', now(), now()),
  ('NETPAZ0000000000000004', 'ROSSI', 'MARCO', 'RSSMRC70D01H501D', '1970-04-01', 'P', NULL, now(), now()),
  ('NETPAZ0000000000000005', 'ROSSI', 'GINO', 'RSSGNI45E01H501E', '1945-05-01', 'S', NULL, now(), now()),
  ('NETPAZ0000000000000006', 'ROSSETTI', 'ANNA', 'RSSNNA66F41H501F', '1966-06-01', 'S', NULL, now(), now());
INSERT INTO nos_002 (codice, pa_medi, data_upd, time_last) VALUES
  ('NETPAZ0000000000000001', 'QUINF01', now(), now()),
  ('NETPAZ0000000000000002', 'QUINF01', now(), now()),
  ('NETPAZ0000000000000003', 'QUINF01', now(), now()),
  ('NETPAZ0000000000000004', 'QUMED01', now(), now()),
  ('NETPAZ0000000000000005', 'QUEXT01', now(), now()),
  ('NETPAZ0000000000000006', 'QUINF01', now(), now());
INSERT INTO autorizzazioni (codice, tipo, attivata, data_open, data_upd, time_last) VALUES
  ('NETPAZ0000000000000001', 'consenso_aft', '1', now(), now(), now());
