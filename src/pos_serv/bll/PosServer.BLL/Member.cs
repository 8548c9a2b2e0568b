/*
 * Member.Query looks up rows by shop and card number in the table given by the virtual
 * MemberTable. It serializes a Response holding either all matching rows with code 0 or code 1
 * with a fixed message. Member_Yun reuses Query unchanged against t_member_yun.
 */
using PosServer.Model;
using System.Data;
using Newtonsoft.Json;

namespace PosServer.BLL
{
    public class Member
    {
        protected virtual string MemberTable
        {
            get { return "t_member"; }
        }

        public string Query<T>(T request)
        {
            // The cast through object throws InvalidCastException unless T is
            // Request<MemberQueryRequest>.
            Request<MemberQueryRequest> req = (Request<MemberQueryRequest>)(object)request;
            // Only the table name is concatenated, and it comes from the property. Shop and card
            // are bound as parameters. A request without Data throws NullReferenceException here.
            DataTable dt = DbHelper.Select("select * from " + MemberTable + " where shop_id = ? and card_no = ?", req.ShopID, req.Data.CardNo);
            Response<DataTable> res = new Response<DataTable>();
            if (dt.Rows.Count > 0)
            {
                res.Code = Codes.SUCCESS;
                res.Data = dt;
            }
            else
            {
                res.Code = Codes.FAILED;
                res.Message = "会员不存在";
            }
            return JsonConvert.SerializeObject(res);
        }
    }

    // 云端会员 (evmetor_prod_type 为 sxposflag10 或 eShopXN6 的门店)
    public class Member_Yun : Member
    {
        protected override string MemberTable
        {
            get { return "t_member_yun"; }
        }
    }
}
