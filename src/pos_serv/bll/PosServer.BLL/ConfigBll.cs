/*
 * Returns all t_cfg rows for one shop id; an unknown shop gives an empty table.
 */
using System.Data;

namespace PosServer.BLL
{
    public class ConfigBll
    {
        public static DataTable SelectCfg(string shopId)
        {
            return DbHelper.Select("select * from t_cfg where shop_id = ?", shopId);
        }
    }
}
