INSERT INTO mot_ese (rowid, cod_ese, motese, data_upd) VALUES ('RU0001', 'RU1', 'Esenzione di prova dell''aggiornamento', now());
