-- The plainest data the jobs need: the CommCell, its admin user, one client with one subclient
-- and the storage policy that subclient backs up to.
INSERT INTO APP_CommCell (Id, SmtpServer) VALUES (2, '');
INSERT INTO UMUsers (Id, Login, UserGuid) VALUES (1, 'admin', 'A0B1C2D3-0000-0000-0000-000000000001');
INSERT INTO APP_Client (Id, Name, Status) VALUES (2, 'client1', 0);
INSERT INTO archGroup (Id, Name) VALUES (1, 'SP1');
INSERT INTO APP_Application (Id, ClientId, AppTypeId, InstanceId, BackupSetId, SubclientName, StoragePolicyId) VALUES (1, 2, 33, 1, 1, 'default', 1);
