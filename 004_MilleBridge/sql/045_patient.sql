-- The patient code follows pazienti: deletion (AbstractPatientAdapter.deletePatient, DeletePatient and the
-- merge deletion) and code change (PazienteAdapter.ChangePatientCode) touch only pazienti, and
-- expect the database to carry nos_002 and the clinical record along. Foreign keys where no job and no test
-- writes rows of a patient that is not in pazienti (the code writes pazienti first: no DEFERRABLE needed).
ALTER TABLE nos_002 ADD CONSTRAINT nos_002_codice_paz FOREIGN KEY (codice) REFERENCES pazienti (codice) ON UPDATE CASCADE ON DELETE CASCADE;
ALTER TABLE autorizzazioni ADD CONSTRAINT autorizzazioni_codice_paz FOREIGN KEY (codice) REFERENCES pazienti (codice) ON UPDATE CASCADE ON DELETE CASCADE;
ALTER TABLE cart_profilo ADD CONSTRAINT cart_profilo_codice_paz FOREIGN KEY (codice) REFERENCES pazienti (codice) ON UPDATE CASCADE ON DELETE CASCADE;
ALTER TABLE cart_problemi ADD CONSTRAINT cart_problemi_codice_paz FOREIGN KEY (codice) REFERENCES pazienti (codice) ON UPDATE CASCADE ON DELETE CASCADE;
ALTER TABLE cart_visite ADD CONSTRAINT cart_visite_codice_paz FOREIGN KEY (codice) REFERENCES pazienti (codice) ON UPDATE CASCADE ON DELETE CASCADE;
ALTER TABLE cart_origine_accert ADD CONSTRAINT cart_origine_accert_codice_paz FOREIGN KEY (codice) REFERENCES pazienti (codice) ON UPDATE CASCADE ON DELETE CASCADE;
ALTER TABLE cart_registri ADD CONSTRAINT cart_registri_codice_paz FOREIGN KEY (codice) REFERENCES pazienti (codice) ON UPDATE CASCADE ON DELETE CASCADE;

-- The other clinical record tables cannot have the key: the example's clinical record jobs (after patient-del) and
-- their tests save rows there for patients that are not in pazienti. This trigger does the same actions
-- (ON UPDATE/ON DELETE CASCADE) without requiring the patient to exist.
CREATE OR REPLACE FUNCTION pazienti_codice_segue() RETURNS trigger
    LANGUAGE plpgsql AS $$
DECLARE t text;
BEGIN
    FOREACH t IN ARRAY TG_ARGV LOOP
        IF TG_OP = 'DELETE' THEN
            EXECUTE format('DELETE FROM %I WHERE codice = $1', t) USING OLD.codice;
        ELSIF NEW.codice IS DISTINCT FROM OLD.codice THEN
            EXECUTE format('UPDATE %I SET codice = $2 WHERE codice = $1', t) USING OLD.codice, NEW.codice;
        END IF;
    END LOOP;
    RETURN NULL;
END $$;
CREATE TRIGGER pazienti_codice_segue AFTER UPDATE OF codice OR DELETE ON pazienti FOR EACH ROW
    EXECUTE FUNCTION pazienti_codice_segue('cart_accert', 'cart_certif', 'cart_concessioni_pip', 'cart_consig', 'cart_descriz',
        'cart_gero_camp', 'cart_immagini', 'cart_impegnative', 'cart_incent', 'cart_intoll', 'cart_mlocal', 'cart_paz_ese',
        'cart_pazpbl', 'cart_press', 'cart_riabil', 'cart_righe_impegnative', 'cart_scadenze', 'cart_terap', 'cart_vaccini',
        'cart_virtual');
