-- Constraint that SyncEngine._patientDoPut recognises (23503 on nos_cod_fam_3): the nos_002 family must exist,
-- otherwise the patient is saved again without cod_fam (nos_0022).
ALTER TABLE nos_002 ADD CONSTRAINT nos_cod_fam_3 FOREIGN KEY (cod_fam) REFERENCES famiglie (cod_fam);
