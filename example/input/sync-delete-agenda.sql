DELETE FROM agenda WHERE rowid = 'EXAPP2';
INSERT INTO delstory (ds_id, riga_id, tabella, codice, userid, data_upd, time_last) VALUES ('EXDS2', 'EXMEDIC', 'agenda', 'EXAPP2', 'EXMEDIC', now(), now());
