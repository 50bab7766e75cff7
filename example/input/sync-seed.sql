INSERT INTO users (userid, cognomeuser, ut_cf, data_upd, time_last) VALUES ('EXMEDIC', 'BIANCHI', 'VRDLCU75C03H501Z', now(), now()) ON CONFLICT DO NOTHING;
INSERT INTO agendae (rowid, nome, data_upd, time_last) VALUES ('EXAGENDA', 'AMBULATORIO', now(), now());
INSERT INTO crossage (agenda_id, userid, rowid, data_upd, time_last) VALUES ('EXAGENDA', 'EXMEDIC', 'EXCROSS1', now(), now());
INSERT INTO agenda (agenda_id, rowid, giorno, ora, nota, data_upd, time_last) VALUES ('EXAGENDA', 'EXAPP1', now(), '09:00', 'VISITA', now(), now()), ('EXAGENDA', 'EXAPP2', now(), '10:00', 'CONTROLLO', now(), now());
INSERT INTO app_queue (id, receiver_id, patient_id, status, printed, date_upd, time_last) VALUES ('5ac0e7a0-0000-4000-8000-0000000000e1', 'EXMEDIC', 'EXAMPLEPAZ000000000001', 1, false, now(), now());
INSERT INTO elenco_tabelle (tabella, chiave1) VALUES ('opzioni_regione', '090') ON CONFLICT DO NOTHING;
