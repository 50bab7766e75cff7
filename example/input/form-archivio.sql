-- Dati di prova per i job della maschera MilleMessage (psql -f): la regione dell'archivio, l'utente
-- collegato allo stand-in dell'ospite (un titolare), un suo accesso recente e alcuni comuni (comu_diz),
-- che la pagina dei recapiti cerca per nome ("Roma" passa, "Romma" no).
DELETE FROM elenco_tabelle WHERE tabella = 'opzioni\regione';
INSERT INTO elenco_tabelle (tabella, chiave1) VALUES ('opzioni\regione', '120');
INSERT INTO users (userid, nomepass, nomeuser, cognomeuser, tipo_utente, ut_cf, ut_usl)
  VALUES ('FORMT01', 'mrossi', 'MARIO', 'Rossi', 'T', 'RSSMRA80A01H501U', '120201') ON CONFLICT DO NOTHING;
INSERT INTO log_accessi (userid, data_upd) VALUES ('FORMT01', now()); -- tabella creata da queue-checkdb
DELETE FROM comu_diz WHERE code1 IN ('058091', '015146', '063049');
INSERT INTO comu_diz (code1, tipo, code2, code4, code6, code7, dbvdescr) VALUES
  ('058091', '10', 'RM', '120', '00100', 'H501', 'ROMA'),
  ('015146', '10', 'MI', '030', '20100', 'F205', 'MILANO'),
  ('063049', '10', 'NA', '150', '80100', 'F839', 'NAPOLI');
