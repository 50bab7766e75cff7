-- Test data for the DaoTools jobs (psql -f): the database's region (Veneto, 050; form-archivio.sql
-- sets it back to 120), a holder (DTMED01) and their substitute (DTSOST1), and the holder's options: the
-- workstation POSTAZIONE-1 (registry OPZIONI\mcchn_idntfctr) and the proxy.
DELETE FROM elenco_tabelle WHERE tabella = 'opzioni\regione';
INSERT INTO elenco_tabelle (tabella, chiave1) VALUES ('opzioni\regione', '050');
DELETE FROM users WHERE userid IN ('DTMED01', 'DTSOST1');
INSERT INTO users (userid, nomepass, nomeuser, cognomeuser, tipo_utente, ut_cf, codice_regionale, ut_usl) VALUES
  ('DTMED01', 'lverdi', 'LUCA', 'Verdi', 'T', 'VRDLCU70A01L736T', '123456', '501'),
  ('DTSOST1', 'abruni', 'ANNA', 'Bruni', 'S', 'BRNNNA85B41L736K', NULL, '501');
DELETE FROM user_opzioni WHERE userid = 'DTMED01' AND opzione LIKE 'opzioni\\%';
INSERT INTO user_opzioni (userid, opzione, valore) VALUES
  ('DTMED01', 'opzioni\mcchn_idntfctr', 'POSTAZIONE-1'),
  ('DTMED01', 'opzioni\proxydisabled', 'no'),
  ('DTMED01', 'opzioni\proxyserver', 'http://proxy.example.it:3128'),
  ('DTMED01', 'opzioni\proxyusername', 'proxyuser'),
  ('DTMED01', 'opzioni\proxypassword', 'proxypwd');
