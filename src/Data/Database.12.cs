using System.Data.SqlClient;
using System.Web;


using Pulse;

namespace Pulse.Data
{
   public partial class Database : IDatabase
   {
   }
}
