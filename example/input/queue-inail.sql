-- Test INAIL.db3 (InailDataManager's SQLite fallback: tables without the inail_ prefix)
CREATE TABLE nazionicittadinanze (sigla text, denominazione text, cittadinanza text, codicebelfiore text);
INSERT INTO nazionicittadinanze VALUES ('FR', 'FRANCIA', 'FRANCESE', 'Z110'), ('DE', 'GERMANIA', 'TEDESCA', 'Z112');
CREATE TABLE istatasl (istat text, asl text);
INSERT INTO istatasl VALUES ('058091', '120');
