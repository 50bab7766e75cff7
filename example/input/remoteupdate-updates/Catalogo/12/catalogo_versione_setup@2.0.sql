INSERT INTO elenco_tabelle (tabella, chiave1, data_upd) VALUES ('catalogo_versione_setup', '2.0', now())
ON CONFLICT (tabella) DO UPDATE SET chiave1 = EXCLUDED.chiave1, data_upd = EXCLUDED.data_upd;
