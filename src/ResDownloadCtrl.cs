/*
 * Receives download-manager messages and turns them into calls on the base download controller or
 * into re-sent messages. Start, pause, stop and create each pass the message's DownResTask payload
 * to the matching base method. Task errors and updates are forwarded under new message IDs with
 * the same payload. An order error becomes a thrown MessageException.
 */
using ObdaZa;
using UnityEngine;

public class ResDownloadCtrl :DownloadCtrlBase
{
    private void Awake()
    {

        // Order completion is among the registered IDs that have no case below; those only return
        // true.
        RegisterSelf(this,
             MSGType.meg_downloadmanager_createtask,
             MSGType.meg_downloadmanager_orderstart,
             MSGType.meg_downloadmanager_orderpause,
             MSGType.meg_downloadmanager_orderstop,
             MSGType.meg_downloadmanager_updatemanagerdatas,
              MSGType.meg_downloadmanager_taskerror,
              3006,
              MSGType.meg_downloadmanager_ordercomplete,
              MSGType.meg_downloadmanager_ordererror,
              MSGType.meg_downloadmanager_taskupdate);
        ConvertInstance();
    }

    public override bool HandleMessage(MessageBase msg)
    {
        switch (msg.msgID)
        {
            case MSGType.meg_downloadmanager_orderstart:
                {
                   ObjectMessage om=msg as ObjectMessage;
                    // The payload is cast with as, so a value that is not a DownResTask reaches
                    // StartTask as null.
                    StartTask(om.value as DownResTask);
                    break;
                }
            case MSGType.meg_downloadmanager_orderpause:
                {
                    ObjectMessage om = msg as ObjectMessage;
                    PauseTask(om.value as DownResTask);
                    break;
                }
            case MSGType.meg_downloadmanager_orderstop:
                {
                    ObjectMessage om = msg as ObjectMessage;
                    StopTask(om.value as DownResTask);
                    break;
                }
            case MSGType.meg_downloadmanager_createtask:
                {
                    ObjectMessage om = msg as ObjectMessage;
                    CreateTask(om.value as DownResTask);
                    break;
                }
            case MSGType.meg_downloadmanager_taskerror:
                {
                    ObjectMessage om = msg as ObjectMessage;
                    // Starts from the general resource-task error. WWW and HTTP tasks keep it,
                    // stream-data tasks switch to the stream error ID, and any other task type
                    // keeps the default.
                    ushort errormsg = MSGType.MSG_DownloadManager_ResTaskError;
                    switch ((om.value as TaskBase).type)
                    {
                        case TaskType.WWWDownTask:
                            errormsg = MSGType.MSG_DownloadManager_ResTaskError;
                            break;
                        case TaskType.HttpDownTask:
                            errormsg = MSGType.MSG_DownloadManager_ResTaskError;
                            break;
                        case TaskType.StreamDataTask:
                            errormsg = MSGType.meg_asynloadmanager_stream_error;
                            break;
                        default:
                            break;
                    }
                    ObjectMessage message = new ObjectMessage(errormsg, om.value);
                    SendMsg(message);
                    break;
                }
            case MSGType.meg_downloadmanager_taskupdate:
                {
                    ObjectMessage om = msg as ObjectMessage;
                    // Every task update is forwarded as a stream update, whatever the task type.
                    ushort updatemsg = MSGType.meg_asynloadmanager_stream_updata;
                    ObjectMessage message = new ObjectMessage(updatemsg, om.value);
                    SendMsg(message);
                    break;
                }
            case MSGType.meg_downloadmanager_updatemanagerdatas:
                {
                    // A request to update manager data stops all tasks.
                    StopAll();
                    break;
                }
            case MSGType.meg_downloadmanager_ordererror:
                {
                    ObjectMessage om = msg as ObjectMessage;
                    // Throws instead of returning. The exception leaves HandleMessage with an
                    // error entry holding both the original message and its payload, for whatever
                    // code handles it.
                    MessageException me = new MessageException();
                    me.errorentry = new ErrorHandleEntry();
                    me.errorentry.errormsg = msg;
                    me.errorentry.info = om.value;

                    throw me;
                }
        }
        return true;
    }

    

   
}
