-- A few reference entries to try the lookup jobs (municipalities, drugs, problems, tests, exemptions, CAP).
DELETE FROM comu_diz WHERE code1 IN ('058091', '015146', '063049');
DELETE FROM mn_v_prodotti WHERE codice_prodotto IN ('012345678', '023456789');
DELETE FROM mn_prodotti_fast WHERE codice_prodotto IN ('012345678', '023456789');
DELETE FROM mn_v_tbl_generica WHERE (tipo, codice) IN (('ATC', 'N02BE01'), ('ATTIVI', '000123'), ('ATC', 'B01AC06'), ('ATTIVI', '000456'));
DELETE FROM cprobl WHERE rowid IN ('CPT001', 'CPT002', 'CPT003');
DELETE FROM tab_acc WHERE rowid IN ('ACT001', 'ACT002', 'ACT003');
DELETE FROM mot_ese WHERE rowid IN ('MET001', 'MET002');
DELETE FROM tab_cap WHERE id_cap IN (90001, 90002, 90003, 90011, 90012);
INSERT INTO comu_diz (code1, tipo, code2, code4, code6, code7, dbvdescr) VALUES
  ('058091', '10', 'RM', '120', '00100', 'H501', 'ROMA'),
  ('015146', '10', 'MI', '030', '20100', 'F205', 'MILANO'),
  ('063049', '10', 'NA', '150', '80100', 'F839', 'NAPOLI');
INSERT INTO mn_v_prodotti (codice_prodotto, descrizione, codice_atc, co_attivo, forma, record_attivo) VALUES
  ('012345678', 'TACHIPIRINA 500 MG 20 COMPRESSE', 'N02BE01', '000123', 'C', 'S'),
  ('023456789', 'CARDIOASPIRIN 100 MG 30 COMPRESSE', 'B01AC06', '000456', 'CG', 'S');
INSERT INTO mn_prodotti_fast (codice_prodotto, euro_pz1, classe) VALUES ('012345678', 3.50, 'C'), ('023456789', 2.60, 'A');
INSERT INTO mn_v_tbl_generica (tipo, codice, descrizione, record_attivo) VALUES
  ('ATC', 'N02BE01', 'PARACETAMOLO', 'S'), ('ATTIVI', '000123', 'PARACETAMOLO', 'S'),
  ('ATC', 'B01AC06', 'ACIDO ACETILSALICILICO', 'S'), ('ATTIVI', '000456', 'ACIDO ACETILSALICILICO', 'S');
INSERT INTO cprobl (rowid, cp_mar, cp_code, cp_descr) VALUES
  ('CPT001', '04', '401.9', 'IPERTENSIONE ESSENZIALE NON SPECIFICATA'),
  ('CPT002', '04', '250.00', 'DIABETE MELLITO TIPO II'),
  ('CPT003', '05', '493.90', 'ASMA NON SPECIFICATA');
INSERT INTO tab_acc (rowid, acc_descr, acc_tipo, acc_norma) VALUES
  ('ACT001', 'GLICEMIA', 'L', '70-110'), ('ACT002', 'COLESTEROLO TOTALE', 'L', '<200'), ('ACT003', 'EMOCROMO', 'L', NULL);
INSERT INTO mot_ese (rowid, cod_ese, motese, decr_min) VALUES
  ('MET001', '031', 'IPERTENSIONE ARTERIOSA', '0031'), ('MET002', '013', 'DIABETE MELLITO', '0013');
INSERT INTO tab_cap (id_cap, prov_cap, comu_cap, capi_cap) VALUES (90001, 'RM', 'ROMA', '00118'), (90002, 'RM', 'ROMA', '00100'), (90003, 'MI', 'MILANO', '20121');
