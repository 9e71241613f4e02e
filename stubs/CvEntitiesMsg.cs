// Stand-in for the server's CvEntitiesMsg message classes and enums: public fields named as the task
// manager reads them, is<Name>Set flags for optional scalars, enum values where the code gives them.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Threading;

namespace CvEntitiesMsg
{
    public class BackupSetEntity
    {
        public int backupsetId;
        public int clientId;
    }

    public class CVTimeRange
    {
        public int fromTime;
        public int toTime;
    }

    public enum EntityType
    {
        CVClCloudVolume,
        SUBTASK,
        subclientEntity,
        vmEntityId,
        SeaDataSource,
        fsSubclientVM
    }

    public class EVGenericEnum
    {
        public class Types
        {
        }
    }

    public class GenericCopyEntity
    {
        public int copyId;
        public int eventId;
        public int policyId;
        public int sidbStoreId;
    }

    public class GenericCopyEntityList
    {
        public List<CvEntitiesMsg.GenericCopyEntity> auxCopyEntityList;
    }

    public class GenericEntity
    {
        public CvEntitiesMsg.EntityType _type_;
        public int agentlessPolicyId;
        public int applicationId;
        public string appName;
        public int backupsetId;
        public string backupsetName;
        public TMMsgMsg.ClientEntity client;
        public int clientGroupId;
        public string clientGroupName;
        public int clientId;
        public string clientName;
        public int copyId;
        public string copyName;
        public string dataSourceId;
        public int entityId;
        public int entityType;
        public TMMsgMsg.EntityFlags flags;
        public int instanceId;
        public string instanceName;
        public int libraryId;
        public int mediaAgentId;
        public int planId;
        public ulong policyId;
        public int seaDataSourceId;
        public int shareId;
        public int sidbStoreId;
        public int srmReportSet;
        public int srmReportType;
        public int srmTemplateId;
        public int storagePolicyId;
        public string storagePolicyName;
        public int subclientId;
        public string subclientName;
        public CvEntitiesMsg.SubtaskEntity subtask;
        public int trackingPolicyId;
        public long workflowId;
    }

    public class NameValue
    {
        public string name;
        public string value;
    }

    public class ProcessingInstructionInfo
    {
        public List<CvEntitiesMsg.NameValue> attributes;
    }

    public class SubtaskEntity
    {
        public CvEntitiesMsg.EntityType _type_;
        public int subtaskId;
        public string subtaskName;
        public int taskId;
        public string taskName;
    }

    public class TaskEntity
    {
        public int taskId;
        public string taskName;
    }

    public class TM_AdminEntity
    {
        public int agentLessPolicyId;
        public int appId;
        public int appTypeId;
        public int backupsetId;
        public int clientGroupId;
        public int clientId;
        public int copyId;
        public string dataSourceId;
        public int entityId;
        public int entityType;
        public int instanceId;
        public int libraryId;
        public int logMonitoringPolicyId;
        public int mediaAgentId;
        public int policyId;
        public int sidbStoreId;
        public int srmReportSet;
        public int srmReportType;
        public int trackingPolicyId;
        public int workFlowId;
        public string workflowOption;
    }

    public class UserEntity
    {
        public int userId;
    }

    public class UserGroupEntity
    {
        public int userGroupId;
    }

    public class VirtualAppEntity
    {
        public int vAppId;
    }

    public class VMOpReq
    {
        public TMMsgMsg.OneTouchResponse oneTouchResponse;
    }

    public class VMP_ValidateVmJobResult
    {
        public int errorCode;
        public string errorString;
    }

    public class VMSnapOpReq
    {
    }

}
