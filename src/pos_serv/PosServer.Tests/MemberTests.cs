/*
 * Integration tests for the Member Query action over real HTTP, using the shared server fixture.
 * Each test instance seeds t_cfg, t_member and t_member_yun rows under a fresh shop id and two
 * suffixed variants, "y" and "n", and Dispose deletes them again. Tests send the request either as
 * plain JSON (Call3) or zlib-compressed (Call). They then check the reply Code and either the
 * member name returned or the failure message.
 */
using Newtonsoft.Json.Linq;
using PosServer.BLL;
using System;
using Xunit;

namespace PosServer.Tests
{
    // 每次运行用新的门店号写入测试数据, 结束时删除
    [Collection("server")]
    public class MemberTests : IDisposable
    {
        private readonly ServerFixture mServer;
        /// <summary>
        /// Format "N" gives 32 hex digits with no hyphens or underscores, so the id holds no LIKE
        /// wildcards and is a safe prefix for the cleanup pattern.
        /// </summary>
        private readonly string mShop = Guid.NewGuid().ToString("N");

        public MemberTests(ServerFixture server)
        {
            mServer = server;
            // Select is also used for inserts; its result table is ignored.
            DbHelper.Select("insert into t_cfg values (?, 'sxposflag')", mShop);
            DbHelper.Select("insert into t_cfg values (?, 'eShopXN6')", mShop + "y");
            // The same card C001 exists under three shop ids with different names, so each test
            // can tell which shop and table answered.
            DbHelper.Select("insert into t_member values (?, 'C001', '张三')", mShop);
            DbHelper.Select("insert into t_member values (?, 'C001', '李四')", mShop + "n");
            DbHelper.Select("insert into t_member_yun values (?, 'C001', '王五')", mShop + "y");
        }

        public void Dispose()
        {
            // The pattern mShop + "%" removes the rows of mShop, mShop + "y" and mShop + "n" in
            // one statement per table.
            foreach (string table in new[] { "t_cfg", "t_member", "t_member_yun" })
                DbHelper.Select("delete from " + table + " where shop_id like ?", mShop + "%");
        }

        private static string Query(string shop, string cardNo)
        {
            // Plain concatenation with no escaping, so shop and cardNo must not contain quotes or
            // backslashes.
            return "{\"ShopID\":\"" + shop + "\",\"Data\":{\"CardNo\":\"" + cardNo + "\"}}";
        }

        private static void AssertMember(JObject json, string name)
        {
            Assert.Equal(0, (int)json["Code"]);
            // Data arrives as the serialized DataTable, an array of row objects, so [0] is the
            // first matching row.
            Assert.Equal(name, (string)json["Data"][0]["mem_name"]);
        }

        [Fact]
        public void QueryFindsMember()
        {
            // The test expects mShop, which has a config row, to answer from t_member.
            AssertMember(mServer.Call3("Member", "Query", Query(mShop, "C001")), "张三");
        }

        [Fact]
        public void CompressedQueryFindsMemberOfShopWithoutConfig()
        {
            AssertMember(mServer.Call("Member", "Query", Query(mShop + "n", "C001")), "李四");
        }

        [Fact]
        public void YunShopIsServedByMemberYun()
        {
            // mShop + "y" has a config row and a row only in t_member_yun, so a name in the reply
            // means the yun table was read.
            AssertMember(mServer.Call3("Member", "Query", Query(mShop + "y", "C001")), "王五");
        }

        [Fact]
        public void UnknownCardFails()
        {
            JObject json = mServer.Call3("Member", "Query", Query(mShop, "C999"));
            Assert.Equal(1, (int)json["Code"]);
            Assert.Equal("会员不存在", (string)json["Message"]);

            // 解压后超过 8000 字节的请求
            json = mServer.Call("Member", "Query", Query(mShop, new string('9', 9000)));
            // Only Message is checked for the oversized request.
            Assert.Equal("会员不存在", (string)json["Message"]);
        }

        [Fact]
        public void UnknownMemberActionFails()
        {
            JObject json = mServer.Call3("Member", "Nothing", Query(mShop, "C001"));
            Assert.Equal(1, (int)json["Code"]);
            // The text pins the format: class#action followed by the fully qualified method that
            // was not found.
            Assert.Equal("请联系管理员:Member#Nothing:请求对象方法[PosServer.BLL.Member.Nothing]不存在", (string)json["Message"]);
        }
    }
}
