-- INAIL.db3 di prova (il ripiego SQLite di InailDataManager: tabelle senza il prefisso inail_)
CREATE TABLE nazionicittadinanze (sigla text, denominazione text, cittadinanza text, codicebelfiore text);
INSERT INTO nazionicittadinanze VALUES ('FR', 'FRANCIA', 'FRANCESE', 'Z110'), ('DE', 'GERMANIA', 'TEDESCA', 'Z112');
CREATE TABLE istatasl (istat text, asl text);
INSERT INTO istatasl VALUES ('058091', '120');
