-- Test data for the MilleMessage form jobs (psql -f): the database's region, the user
-- logged in to the host stand-in (a holder), a recent login of theirs and some municipalities (comu_diz),
-- which the contacts page looks up by name ("Roma" passes, "Romma" does not).
DELETE FROM elenco_tabelle WHERE tabella = 'opzioni\regione';
INSERT INTO elenco_tabelle (tabella, chiave1) VALUES ('opzioni\regione', '120');
INSERT INTO users (userid, nomepass, nomeuser, cognomeuser, tipo_utente, ut_cf, ut_usl)
  VALUES ('FORMT01', 'mrossi', 'MARIO', 'Rossi', 'T', 'RSSMRA80A01H501U', '120201') ON CONFLICT DO NOTHING;
INSERT INTO log_accessi (userid, data_upd) VALUES ('FORMT01', now()); -- table created by queue-checkdb
DELETE FROM comu_diz WHERE code1 IN ('058091', '015146', '063049');
INSERT INTO comu_diz (code1, tipo, code2, code4, code6, code7, dbvdescr) VALUES
  ('058091', '10', 'RM', '120', '00100', 'H501', 'ROMA'),
  ('015146', '10', 'MI', '030', '20100', 'F205', 'MILANO'),
  ('063049', '10', 'NA', '150', '80100', 'F839', 'NAPOLI');
