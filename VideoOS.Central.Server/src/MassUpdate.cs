/*
 * Applies one state change to a batch of alarms on a background thread named "MultiAlarmUpdate",
 * so the constructor returns as soon as that thread starts. Each alarm that is found gets a new
 * history entry, and then each affected camera is rechecked once.
 */
using System.Collections;
using System.Threading;
using VideoOS.Central.Shared.Alarm;
using VideoOS.Central.Shared.Command;

namespace VideoOS.Central.Server
{
	internal class MassUpdate {
	    MassAlarmChangeRequest macr;
	    AlarmManager alarmManager;

		internal MassUpdate(MassAlarmChangeRequest macr, AlarmManager alarmManager)
		{
		    this.macr = macr;
		    this.alarmManager = alarmManager;
		    Thread t = new Thread(new ThreadStart(MultiAlarmUpdate));
		    t.Name = "MultiAlarmUpdate";
		    t.Start();
		}

	    void MultiAlarmUpdate() {
	        // Keyed by camera id, so a camera shared by several alarms is rechecked only once. If
	        // alarms on the same camera carry different server guids, the last one read wins.
	        Hashtable servers = new Hashtable();
	        foreach (long id in macr.idList) {
				AlarmInfo ai = alarmManager.getAlarmInfo(id);
				if (ai != null) {
		            servers[ai.cameraId] = ai.serverGuid.ToString();
		            alarmManager.newEntry( id, "State changed", 
					                  (AlarmInfo.stateEnum) macr.newState, ai.owner, macr.newAuthor, ai.priority, false);
				}
	        }
	        foreach (string cameraId in servers.Keys) {
				alarmManager.reCheck(cameraId, (string) servers[cameraId]);
	        }
	    }
	}
}
