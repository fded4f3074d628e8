/*
 * The -dtc step: opens a DB2 connection inside a distributed transaction and proves it with a
 * statement before the transaction completes.
 */
using System;
using System.Transactions;
using IBM.Data.DB2;

namespace TestConn
{
	public class SubCOM
	{
		/// <summary>
		/// Returns 0 once the statement ran inside the transaction and the transaction completed; a
		/// failure is printed and returns -1, which ends RunSteps.
		/// </summary>
		public int Open( String connStr)
		{
			int rc = 0;
			try
			{
				using ( TransactionScope scope = new TransactionScope())
				{
					DB2Connection xaConn = new DB2Connection( connStr);
					xaConn.Open();
					DB2Command xaCmd = xaConn.CreateCommand();
					xaCmd.CommandText = "VALUES (1)";
					xaCmd.ExecuteReader().Close();
					Console.WriteLine( "\tStatement ran in transaction " + Transaction.Current.TransactionInformation.LocalIdentifier);
					scope.Complete();
				}
			}
			catch ( Exception exc)
			{
				Console.WriteLine( "\t" + exc.ToString());
				rc = -1;
			}
			return rc;
		}
	}
}
