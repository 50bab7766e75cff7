-- Dati di prova per i job della maschera MilleMessage (psql -f): la regione dell'archivio, l'utente
-- collegato allo stand-in dell'ospite (un titolare) e un suo accesso recente.
DELETE FROM elenco_tabelle WHERE tabella = 'opzioni\regione';
INSERT INTO elenco_tabelle (tabella, chiave1) VALUES ('opzioni\regione', '120');
INSERT INTO users (userid, nomepass, nomeuser, cognomeuser, tipo_utente, ut_cf, ut_usl)
  VALUES ('FORMT01', 'mrossi', 'MARIO', 'Rossi', 'T', 'RSSMRA80A01H501U', '120201') ON CONFLICT DO NOTHING;
INSERT INTO log_accessi (userid, data_upd) VALUES ('FORMT01', now()); -- tabella creata da queue-checkdb
