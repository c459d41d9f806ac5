/*
 * Color and name of each alarm priority, 1 (highest) to PRIORITYMAX. A new definition holds the
 * defaults; the server keeps the edited one in its configuration.
 */
using System;
using System.Drawing;

namespace VideoOS.Central.Shared.Config
{
	[Serializable]
	public class PriorityDefinition
	{
		public int PRIORITYMAX = 5;
		public Color[] priorityColor = { Color.Red, Color.Orange, Color.Yellow, Color.LightBlue, Color.LightGreen };
		public string[] priorityText = { "Priority 1", "Priority 2", "Priority 3", "Priority 4", "Priority 5" };

		/// <summary>
		/// Priorities outside 1..PRIORITYMAX take the nearest one.
		/// </summary>
		public Color PriorityColor(int priority)
		{
			return priorityColor[Index(priority)];
		}

		public string PriorityText(int priority)
		{
			return priorityText[Index(priority)];
		}

		private int Index(int priority)
		{
			return Math.Min(Math.Max(priority, 1), PRIORITYMAX) - 1;
		}
	}
}
