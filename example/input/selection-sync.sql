-- Test data for sync-selection and sync-conflicts (psql -f, repeatable): doctor SELMED1 and three of their patients,
-- plus one of another doctor; the reference release is 2024-06-01 00:00.
--   ...001 changed after the release (test A1 of 2024-06-10), R token released on 2024-06-05
--   ...002 unchanged since before the release, R token of 2024-05-02
--   ...003 unchanged since before the release, no token
--   ...004 of doctor SELMED2 (never in SELMED1's lists)
DELETE FROM cart_accert WHERE codice LIKE 'SELPAZ%';
DELETE FROM nos_002 WHERE codice LIKE 'SELPAZ%';
DELETE FROM pazienti WHERE codice LIKE 'SELPAZ%';
DELETE FROM gettoni WHERE info_id LIKE 'SELPAZ%';
INSERT INTO pazienti (codice, cognome, nome, codice_fiscale, data_upd, time_last) VALUES
  ('SELPAZ0000000000000001', 'VERDI', 'LUCA', 'VRDLCU80A01H501X', '2024-05-01', '2024-05-01'),
  ('SELPAZ0000000000000002', 'NERI', 'ANNA', 'NRENNA75C41H501Y', '2024-05-01', '2024-05-01'),
  ('SELPAZ0000000000000003', 'BIANCHI', 'PIETRO', 'BNCPTR60B02H501Z', '2024-05-01', '2024-05-01'),
  ('SELPAZ0000000000000004', 'GIALLI', 'ELSA', 'GLLLSE90D45H501W', '2024-06-15', '2024-06-15');
INSERT INTO nos_002 (codice, pa_medi, data_upd, time_last) VALUES
  ('SELPAZ0000000000000001', 'SELMED1', '2024-05-01', '2024-05-01'),
  ('SELPAZ0000000000000002', 'SELMED1', '2024-05-01', '2024-05-01'),
  ('SELPAZ0000000000000003', 'SELMED1', '2024-05-01', '2024-05-01'),
  ('SELPAZ0000000000000004', 'SELMED2', '2024-06-15', '2024-06-15');
INSERT INTO cart_accert (codice, rowid, ac_des, data_upd, time_last) VALUES
  ('SELPAZ0000000000000001', 'A1', 'GLICEMIA', '2024-06-10', '2024-06-10'),
  ('SELPAZ0000000000000001', 'A2', 'EMOCROMO', '2024-05-01', '2024-05-01'),
  ('SELPAZ0000000000000002', 'A1', 'COLESTEROLO', '2024-05-01', '2024-05-01');
INSERT INTO gettoni (gettone_id, origine, tipo, info_id, time_rilascio) VALUES
  ('SELG1', 'R', '2', 'SELPAZ0000000000000001', '2024-06-05'),
  ('SELG2', 'R', '2', 'SELPAZ0000000000000002', '2024-05-02'),
  ('SELG4', 'R', '2', 'SELPAZ0000000000000004', '2024-06-15');
