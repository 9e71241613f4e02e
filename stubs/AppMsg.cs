// Stand-in for the server's AppMsg message classes and enums: public fields named as the task
// manager reads them, is<Name>Set flags for optional scalars, enum values where the code gives them.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Threading;

namespace AppMsg
{
    public static class APP_MSG
    {
        public const int GENERIC_RESP = 2;
    }

    public class AssociationsForNextRunTimeRecompute
    {
        public List<CvEntitiesMsg.GenericEntity> entity;
        public bool recomputeLastBackupTime;
        public List<CvEntitiesMsg.SubtaskEntity> scheduleEntity;
    }

    public enum CVVSA_REPLICATION_MODE
    {
        CVVSA_REPLICATION_MODE_REVERT
    }

    public enum enOPERATION
    {
        genericEntityResponsetag
    }

    public class EntitySecurity
    {
        public List<CvEntitiesMsg.UserGroupEntity> associatedUserGroups;
        public AppMsg.ListOperationType associatedUserGroupsOperationType;
    }

    public enum enWINFSOPERATION
    {
        eWINFS_LIVE_SYNC
    }

    public class GenericEntityResponse
    {
        public string errorString;
    }

    public class GenericResp
    {
        public int errorCode;
        public string errorMessage;
    }

    public class GetVSAReplicationResp
    {
        public List<AppMsg.VSAReplicationInfo> siteInfo;
    }

    public enum ListOperationType
    {
        Remove
    }

    public class LiveSyncReplicationResp
    {
        public List<TMMsgMsg.LiveSyncReplicationInfo> siteInfo;
    }

    public class ShareFolderEmailInfo
    {
        public string email;
        public string mailBody;
        public string mailSubject;
    }

    public class ShareFolderEmailResp
    {
        public List<object> shareUsers;
    }

    public class SyncConfigOptions
    {
        public AppMsg.SyncDestinationOptions destinationOptions;
    }

    public class SyncDestinationOptions
    {
        public List<AppMsg.SyncFilterCriteria> filterCriteria;
    }

    public class SyncFilterCriteria
    {
        public int dataOperator;
        public AppMsg.SyncFiltertype type;
        public int unit;
        public string value;
    }

    public enum SyncFiltertype
    {
        FileType,
        FileSize,
        FilesInLast
    }

    public enum TaskManagerOptionId
    {
        OPT_DO_NOT_FROZEN_SNAP_LOCAL_RESTORES
    }

    public class VSAReplicationInfo
    {
        public TMMsgMsg.SubClientEntity entity;
        public int flags;
        public ulong lastSyncedBkpJob;
        public TMMsgMsg.SubClientEntity parentSubclient;
        public int replicationId;
        public string spare3;
    }

}
