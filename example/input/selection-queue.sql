-- Righe di prova di app_queue per queue-find, queue-discard e queue-counts (psql -f, ripetibile), fra gli utenti di
-- queue-users.json (QUINF01 manda a QUMED01). date_upd relative a oggi: le righe "vecchie" hanno 40 giorni.
--   ...01 DEMAT, in attesa, NRE 080A00000000001 / IUP IUP-SEL-0001, versione 2.1, di ieri       (da stampare per QUMED01)
--   ...02 SAR (non DEMAT), in attesa, versione 2.0, vecchia                                      (tolta da nodemat e da Discard(30))
--   ...03 DEMAT, elaborata (stato 2), vecchia                                                    (tolta da demat e da Discard(30))
--   ...04 DEMAT, accettata (stato 1), vecchia                                                    (demat la tiene: stato < 2)
--   ...05 QUMED01 a sé stesso, accettata, "Delayed", versione 2.1, di un'ora fa                  (rimandata a sé)
--   ...06 DEMAT, in attesa, versione 1.0, di ieri                                                (in attesa, ma non "2.x" da stampare)
DELETE FROM app_queue WHERE id::text LIKE '5e1ec700-%';
INSERT INTO app_queue (id, sender_id, receiver_id, patient_id, prescription_id, status, nre, iup, project_name, dataset_version,
                       data_ext, data_int, printed, date_upd, time_last) VALUES
  ('5e1ec700-0000-4000-8000-000000000001', 'QUINF01', 'QUMED01', 'NETPAZ0000000000000001', 'RX-S1', 0, '080A00000000001', 'IUP-SEL-0001', 'DEMAT', '2.1',
   '{"farmaco":"paracetamolo"}', '{}', false, now() - interval '1 day', now() - interval '1 day'),
  ('5e1ec700-0000-4000-8000-000000000002', 'QUINF01', 'QUMED01', 'NETPAZ0000000000000001', 'RX-S2', 0, '080A00000000002', 'IUP-SEL-0002', 'SAR', '2.0',
   '{}', '{}', false, now() - interval '40 days', now() - interval '40 days'),
  ('5e1ec700-0000-4000-8000-000000000003', 'QUINF01', 'QUMED01', 'NETPAZ0000000000000001', 'RX-S3', 2, '080A00000000003', NULL, 'DEMAT', '2.1',
   '{}', '{}', true, now() - interval '40 days', now() - interval '40 days'),
  ('5e1ec700-0000-4000-8000-000000000004', 'QUINF01', 'QUMED01', 'NETPAZ0000000000000001', 'RX-S4', 1, '080A00000000004', NULL, 'DEMAT', '2.1',
   '{}', '{}', false, now() - interval '40 days', now() - interval '40 days'),
  ('5e1ec700-0000-4000-8000-000000000005', 'QUMED01', 'QUMED01', 'NETPAZ0000000000000004', 'RX-S5', 1, NULL, NULL, 'DEMAT', '2.1',
   '{"tipo":"Delayed"}', '{}', false, now() - interval '1 hour', now() - interval '1 hour'),
  ('5e1ec700-0000-4000-8000-000000000006', 'QUINF01', 'QUMED01', 'NETPAZ0000000000000001', 'RX-S6', 0, NULL, 'IUP-SEL-0006', 'DEMAT', '1.0',
   '{}', '{}', false, now() - interval '1 day', now() - interval '1 day');
