-- The plainest data the jobs need: the CommCell's admin user and one client.
INSERT INTO UMUsers (Id, Login, UserGuid) VALUES (1, 'admin', 'A0B1C2D3-0000-0000-0000-000000000001');
INSERT INTO APP_Client (Id, Name, Status) VALUES (2, 'client1', 0);
