INSERT INTO mn_v_tbl_note_prescrizione (id_nota_prescrizione, descrizione, record_attivo, testo_nota, data_upd, time_last) VALUES
 ('ZT1', 'NOTA ZT1', 'S', 'PRIMA RIGA\x0D\x0ASECONDA RIGA', '2024-03-01', '2024-03-01 10:00'),
 ('ZT2', 'NOTA ZT2', 'S', 'UNA RIGA', '2024-04-01', '2024-04-01 10:00');
INSERT INTO pharmabook_full_upd (nome_tabella, stream_base_64, data_upd, codice_regione, versione_setup) VALUES
 ('transcod', 'q1YqySzIj0/OT1GyUgoIclXSUQKyM5NT41OLgSIWlnrmQKGkosS85ESIkIEhQk1uOVAgKsTAACwIVQUWBArU8nJVEzTd1AjdeCNsxhuhG28EMh4A', '2024-05-01', 'ZT', '3.1.0');
