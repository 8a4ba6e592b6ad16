using System;

namespace PrivoTia
{
	/// <summary>
	/// Holds the values captured for one tag read. Instances are built only inside this library and
	/// cannot be changed afterwards.
	/// </summary>
	public class UgiDetailedPerReadData
	{
		internal UgiDetailedPerReadData(DateTime timestamp, int frequency, double rssiI, double rssiQ, int readData1, int readData2)
		{
			this.Timestamp = timestamp;
			this.Frequency = frequency;
			this.RssiI = rssiI;
			this.RssiQ = rssiQ;
			this.ReadData1 = readData1;
			this.ReadData2 = readData2;
		}

		// timestamp when the data was reported
		public DateTime Timestamp { get; private set; }

		// frequency of this reading
		public int Frequency { get; private set; }

		// raw I & Q values
		public double RssiI { get; private set; }
		public double RssiQ { get; private set; }

		public int ReadData1 { get; private set; }
		public int ReadData2 { get; private set; }


		public override string ToString()
		{
			return "timestamp=" + this.Timestamp + ", frequency=" + this.Frequency + ", rssiI=" + this.RssiI + "/" + this.RssiQ + ", readData=" + this.ReadData1 + "," + this.ReadData2;
		}
	}
}
