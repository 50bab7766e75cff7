-- Source data for the prontuario and catalogo jobs: load into the source database (same schema), e.g.
-- PGPASSWORD=backend psql -h 127.0.0.1 -U backend -d backend_test2 -f example/input/catalog-origine.sql
DELETE FROM mn_v_tbl_note_prescrizione WHERE id_nota_prescrizione IN ('N01', 'N02');
DELETE FROM pharmabook_full_upd WHERE nome_tabella = 'transcod' AND codice_regione = '190';
-- testo_nota holds the literal sequence \x0D\x0A, which the load turns into a newline
INSERT INTO mn_v_tbl_note_prescrizione (id_nota_prescrizione, descrizione, record_attivo, testo_nota, data_upd, time_last) VALUES
 ('N01', 'NOTA 1', 'S', 'PRIMA RIGA\x0D\x0ASECONDA RIGA', '2024-03-01', '2024-03-01 10:00'),
 ('N02', 'NOTA 2', 'S', 'UNA RIGA', '2024-04-01', '2024-04-01 10:00');
-- catalogo: two transcod rows (one JSON row per record, deflate, base64)
INSERT INTO pharmabook_full_upd (nome_tabella, stream_base_64, data_upd, codice_regione, versione_setup) VALUES
 ('transcod', 'q1YqySzIj0/OT1GyUgoIclXSUQKyM5NT41OLgSIWlnrmQKGkosS85ESIkIEhQk1uOVAgKsTAACwIVQUWBArU8nJVEzTd1AjdeCNsxhuhG28EMh4A', '2024-05-01', '190', '3.1.0');
