-- Functions and views called by the queries of the patient and clinical record adapters (004), besides 001_schema.sql.

-- patindex(pattern, text): position (from 1) of the first match of the LIKE pattern in the text, 0 if none (null if the text is null),
-- as VaccinoAdapter uses it: patindex('%/%', substr(valore, 51, 10)).
CREATE OR REPLACE FUNCTION patindex(text, text) RETURNS integer
    LANGUAGE sql IMMUTABLE AS $$
    SELECT CASE WHEN $2 IS NULL THEN NULL WHEN left($1, 1) <> '%' THEN CASE WHEN $2 LIKE $1 THEN 1 ELSE 0 END
                ELSE coalesce((SELECT i FROM generate_series(1, length($2)) i WHERE substr($2, i) LIKE substr($1, 2) ORDER BY i LIMIT 1), 0) END
$$;

-- string(a, b, ...): concatenates the arguments, null as an empty string, as FarmacoAdapter uses it:
-- string(coalesce(classe, ''), '', '') and left(string(coalesce(forma, ''), '00', ''), 2) (a two-character forma).
CREATE OR REPLACE FUNCTION string(VARIADIC text[]) RETURNS text
    LANGUAGE sql IMMUTABLE AS $$ SELECT array_to_string($1, '') $$;

-- data_open is the date (day) of the entry and ora its time "HH:mm": the adapters write data_open and ora from the same instant
-- and on reading add ora to data_open (AbstractAccertamentoAdapter, VisitaAdapter, ...), and search by data_open = midnight
-- of the day (MisureAdapter): in the tables that have ora, data_open is of type date.
ALTER TABLE cart_accert ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_certif ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_consig ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_descriz ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_gero_camp ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_immagini ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_immagini_con_fascicolo ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_incent ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_intoll ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_mlocal ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_paz_ese ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_pazpbl ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_press ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_problemi ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_profilo ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_registri ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_riabil ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_scadenze ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_terap ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_vaccini ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_virtual ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_visite ALTER COLUMN data_open TYPE date;
ALTER TABLE nos_002 ALTER COLUMN data_open TYPE date;
ALTER TABLE nos_0022 ALTER COLUMN data_open TYPE date;
ALTER TABLE pazienti ALTER COLUMN data_open TYPE date;
ALTER TABLE pazienti_nos021 ALTER COLUMN data_open TYPE date;
