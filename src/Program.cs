/*
 * Runs NFeService in-process rather than as a service: starts it without arguments, waits a fixed
 * time, then stops it.
 */
using System.ServiceProcess;
using System.Threading;


namespace midaTra
{
	static class Program
	{
		static private void Main ()
		{
			NFeService obj = new NFeService();
			obj.Start (null);
            Thread.Sleep (600000); //contador de 10min
			obj.Stop ();
		}
	}
}
