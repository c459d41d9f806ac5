using System;
using System.Threading;
using VideoOS.Central.Shared.Command;
using VideoOS.Central.Shared.Info;
using Xunit;

namespace Central.Tests
{
	public class SharedCommandTests
	{
		private static ServerSessionInfo Session(ServerSessionInfo.SessionState state)
		{
			ServerSessionInfo ssi = new ServerSessionInfo(Guid.NewGuid());
			ssi.setState(state);
			return ssi;
		}

		[Fact]
		public void SnoozeEndsOnceAfterItsTimeAndUntilOperationalEndsOnConnect()
		{
			ServerSessionInfo ssi = Session(ServerSessionInfo.SessionState.toBeConnected);
			long until = DateTime.UtcNow.Ticks + TimeSpan.TicksPerHour;
			ssi.setSnooze(until);
			Assert.Equal('3', ssi.getViewState()[0]);
			Assert.False(ssi.snoozeCheck(until));
			Assert.True(ssi.snoozeCheck(until + 1));
			Assert.False(ssi.snoozeCheck(until + 2));

			ssi.setSnooze(-1);
			Assert.False(ssi.snoozeCheck(DateTime.UtcNow.Ticks));
			ssi.setState(ServerSessionInfo.SessionState.connected);
			Assert.True(ssi.snoozeCheck(DateTime.UtcNow.Ticks));
			Assert.Equal("1A", ssi.getViewState());
		}

		[Fact]
		public void DisableNewAlarmsEndsOnceAfterItsTime()
		{
			ServerSessionInfo ssi = Session(ServerSessionInfo.SessionState.connected);
			ssi.setDisableNewAlarms(5000);
			Assert.False(ssi.disableNewAlarmCheck(4000));
			Assert.True(ssi.disableNewAlarmCheck(6000));
			Assert.Equal(0, ssi.disableNewAlarmsUntil);
			Assert.False(ssi.disableNewAlarmCheck(7000));
		}

		[Fact]
		public void SessionTimesOutWithoutAlivesForTwoIntervals()
		{
			ServerSessionInfo ssi = Session(ServerSessionInfo.SessionState.connected);
			ssi.setAliveInterval(60);
			Assert.False(ssi.aliveTimeOut());
			ssi.setAliveInterval(0);
			Thread.Sleep(20);
			Assert.True(ssi.aliveTimeOut());
			ssi.setAliveInterval(60);
			ssi.setAlive();
			Assert.False(ssi.aliveTimeOut());
		}

		[Fact]
		public void LostHostWaitsBeforeReconnectUnlessConnectNow()
		{
			ServerSessionInfo ssi = Session(ServerSessionInfo.SessionState.connected);
			Assert.True(ssi.setState(ServerSessionInfo.SessionState.disconnected));
			Assert.False(ssi.readyToConnect());
			ssi.connectNow();
			Assert.True(ssi.readyToConnect());
		}

		[Fact]
		public void DisabledServerStaysDisabledUntilEnabled()
		{
			ServerSessionInfo ssi = Session(ServerSessionInfo.SessionState.serverDisabled);
			Assert.False(ssi.setState(ServerSessionInfo.SessionState.disconnected));
			Assert.Equal(ServerSessionInfo.SessionState.serverDisabled, ssi.getState());
			Assert.Equal('5', ssi.getViewState()[0]);
			ssi.disabled = false;
			Assert.True(ssi.setState(ServerSessionInfo.SessionState.disconnected));
		}

		[Fact]
		public void ItemStatusViewFollowsReportsAndAlarmHandling()
		{
			BaseItem cam = new Camera(Guid.NewGuid(), "srv", ItemType.Camera, "cam1", "Cam 1", Guid.NewGuid());
			cam.AvailableOnServer = true;
			cam.setStatus("Unknown", null, null);
			Assert.Equal("2A", cam.StatusView);
			cam.setStatus("Enabled", null, null);
			Assert.Equal("1A", cam.StatusView);
			cam.SnoozeUntil = -1;
			cam.setStatus("Not Responding", null, null);
			Assert.Equal('3', cam.StatusView[0]);
			cam.setStatus("Responding", null, null);
			cam.ManagementAction = ManagementStates.New;
			Assert.Equal("1E", cam.StatusView);
			cam.setStatus("Disabled", null, null);
			Assert.Equal('5', cam.StatusView[0]);
		}
	}
}
