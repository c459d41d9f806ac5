namespace VideoOS.Central.Server
{
    /// <summary>
	/// Value of the AlarmEnable status of an alarm definition. A definition with no stored
	/// status reads 0 and counts as enabled, so Disabled is not 0.
	/// </summary>
	public enum AlarmEnableStatus
	{
		Enabled = 1,
		Disabled = 2
	}
}
