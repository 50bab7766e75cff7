INSERT INTO tab_sede (co_tab_sed, sede_descr, data_upd, time_last) VALUES ('EX1', 'BRACCIO', now(), now()), ('EX2', 'GAMBA', now(), now());
