-- Vincolo che SyncEngine._patientDoPut riconosce (23503 su nos_cod_fam_3): la famiglia di nos_002 deve esistere,
-- altrimenti il paziente è salvato di nuovo senza cod_fam (nos_0022).
ALTER TABLE nos_002 ADD CONSTRAINT nos_cod_fam_3 FOREIGN KEY (cod_fam) REFERENCES famiglie (cod_fam);
