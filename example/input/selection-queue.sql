-- Test app_queue rows for queue-find, queue-discard and queue-counts (psql -f, repeatable), among the users of
-- queue-users.json (QUINF01 sends to QUMED01). date_upd relative to today: the "old" rows are 40 days old.
--   ...01 DEMAT, waiting, NRE 080A00000000001 / IUP IUP-SEL-0001, version 2.1, from yesterday   (to print for QUMED01)
--   ...02 SAR (not DEMAT), waiting, version 2.0, old                                            (removed by nodemat and by Discard(30))
--   ...03 DEMAT, processed (status 2), old                                                      (removed by demat and by Discard(30))
--   ...04 DEMAT, accepted (status 1), old                                                       (demat keeps it: status < 2)
--   ...05 QUMED01 to itself, accepted, "Delayed", version 2.1, from an hour ago                 (sent back to self)
--   ...06 DEMAT, waiting, version 1.0, from yesterday                                           (waiting, but not "2.x" to print)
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
