/*
 * Start blocks the calling thread, sleeping 100 ms per step and raising OnTick every Interval /
 * 100 steps, until Enabled is false.
 */
using System.Threading;

namespace Jaltevo.Plugins.MMP
{
	internal class MMPClientTimer
	{
		public event MMPEvent OnTick;

		int _int_interval = 100;
		int _rep_counter = 10;

		int _cr_counter = 1;

		public int Interval
		{
			get
			{
				return this._int_interval * this._rep_counter;
			}

			set
			{
				// Integer division: 2550 becomes 25 steps, and Interval then reports 2500.
				this._rep_counter = value / this._int_interval;
			}
		}

		public bool Enabled=true;

		public void Start()
		{
			this._cr_counter=1;

			while(this.Enabled)
			{
				System.Threading.Thread.Sleep(this._int_interval);

				this._cr_counter=this._cr_counter + 1;
				if (this._cr_counter > this._rep_counter)
				{
					if (OnTick != null)
						OnTick(this, null);
					this._cr_counter=1;
				}
			}
		}
	}
}
