using System.Data.SqlClient;
using System.Web;

using Nordetra;
using Nordetra.Caching;
using Nordetra.Configuration;
using Nordetra.Data;
using Nordetra.Modeling;
using Nordetra.Caching.Distributed;

using Pulse;
using Pulse.Caching;

namespace Pulse.Data
{
   public partial class Database : IDatabase
   {
   }
}
