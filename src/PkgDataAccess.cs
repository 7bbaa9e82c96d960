/*
 * Reads and writes a per-product SQLite database: SKU rows, configuration items, JSON text,
 * stock-in rows and outbound stock orders whose detail columns grow at run time. A ProdRepository
 * opens one connection in its file constructor and shares it with the helper across most instance
 * methods until Dispose. Outbound orders span three tables. PKG_OutStock holds the header.
 * PKG_OutStockDetail holds one row per order in generic colN columns. Col_Field maps each colN to
 * a display field name and a type, 1 for detail and 2 for selection. SaveOutStock creates these
 * tables, and EditPkgOutStock and GetList then query them without creating them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Galrarix.Api.Models.OutStock;

namespace Galrarix.Api
{
    /// <summary>
    /// 概率生成SKU
    /// </summary>
    public delegate void BatchBuildStepHandler(DimensionValue value, bool IsCompleted);

    /// <summary>
    /// 产品参数维度类型
    /// </summary>
    public enum DimensionParamType : int
    {
        Dimension = 0,
        OnFeature = 1,
        OffFeature = 2,
        Operative = 3,
        ConfigSel = 4,
        ConfigName = 5
    }

    /// <summary>
    /// 项目类型
    /// </summary>
    public enum ItemType : int
    {
        Disabled = 0,
        Edit = 1,
        Hidden = 2,
        Combo = 3
    }

    /// <summary>
    /// 产品-SQLite数据操作
    /// </summary>
    public class ProdRepository : IDisposable
    {
        /// <summary>
        /// Runs every query on this instance. GetPriceParams replaces it with one built from a
        /// product ID, and later calls keep using that one.
        /// </summary>
        private SQLiteHelper helper;

        public dynamic Executesql;

        /// <summary>
        /// The file constructor opens this once and every query shares it until Dispose closes it.
        /// It stays null when the parameterless constructor is used.
        /// </summary>
        private SQLiteConnection conn = null;

        /// <summary>
        /// Leaves helper and conn unset. GetPriceParams builds its own helper and queries without
        /// conn, while the other instance methods need both.
        /// </summary>
        public ProdRepository()
        {
        }

        /// <summary>
        /// The connection opens here, so a missing or unreadable file fails at construction with
        /// the wrapped exception from GetPordConnection.
        /// </summary>
        public ProdRepository(string dbfile)
        {
            helper = new SQLiteHelper();
            conn = GetPordConnection(dbfile);
        }

        /// <summary>
        /// Only the connection is released. The null-conditional call makes disposing an instance
        /// from the parameterless constructor do nothing.
        /// </summary>
        public void Dispose()
        {
            conn?.Dispose();
        }

        /// <summary>
        /// 查询型号定价参数
        /// </summary>
        /// <param name="ProdID">产品ID</param>
        public string GetPriceParams(string ProdID)
        {
            // Overwrites the shared helper field, so later helper calls on this instance also go
            // through the helper built from ProdID. This query passes no connection, unlike the
            // rest of the class.
            helper = new SQLiteHelper(ProdID);
            var sqlMaster = "select [json] from [PKG_JSON] ";
            var ds = helper.Query(sqlMaster);
            // A null data set makes the lifted comparison false, so that case also returns null.
            if (ds?.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
                // Only the first row is read; an empty table gives null.
                return ds.Tables[0].Rows[0][0].ToString();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// 新增半成品型号
        /// </summary>
        public string AddEqStockIn(int SuppliersID, int ManufacturersID, string OutFacCode, int DevCompID, string DevProdID, string DevSkuID,
            int InNums, DateTime InDate, int CreateUser, DateTime CreateDate, int InStyle = 0)
        {
            // Because of IF NOT EXISTS, every call can run this first: the table is created on
            // first use and left as it is afterwards.
            var sql = @"create table if not exists PKG_EqStockIn
                        (
                           ID                   varchar,
                           SuppliersID          int,
                           ManufacturersID      int,
                           OutFacCode           varchar,
                           DevCompID            int,
                           DevProdID            varchar,
                           DevSkuID             varchar,
                           InNums               int,
                           InDate               datetime,
                           CreateUser           int,
                           CreateDate           datetime,
                           InStyle              int,
                           primary key (ID)
                        )";
            this.ExecuteSql(sql);
            // A fresh GUID string is both the primary key and the return value, so the caller can
            // find the row again.
            var id = Guid.NewGuid().ToString();
            sql = "insert into PKG_EqStockIn (ID,SuppliersID,ManufacturersID,OutFacCode,DevCompID,DevProdID,DevSkuID,InNums,InDate,CreateUser,CreateDate,InStyle) " +
                  "values (@ID,@SuppliersID,@ManufacturersID,@OutFacCode,@DevCompID,@DevProdID,@DevSkuID,@InNums,@InDate,@CreateUser,@CreateDate,@InStyle);";
            // Values go through parameters, so quotes in OutFacCode or the ID strings need no
            // escaping.
            var param = new SQLiteParameter[]
            {
                new SQLiteParameter("@ID",id),
                new SQLiteParameter("@SuppliersID",SuppliersID),
                new SQLiteParameter("@ManufacturersID",ManufacturersID),
                new SQLiteParameter("@OutFacCode",OutFacCode),
                new SQLiteParameter("@DevCompID",DevCompID),
                new SQLiteParameter("@DevProdID",DevProdID),
                new SQLiteParameter("@DevSkuID",DevSkuID),
                new SQLiteParameter("@InNums",InNums),
                new SQLiteParameter("@InDate",InDate),
                new SQLiteParameter("@CreateUser",CreateUser),
                new SQLiteParameter("@CreateDate",CreateDate),
                new SQLiteParameter("@InStyle",InStyle)
            };
            helper.Execute(conn, sql, param);
            return id;
        }

        /// <summary>
        /// 创建SQLite数据库创建数据。
        /// </summary>
        public static void CreateSelectionDbFile(string dbfile)
        {
            // SQLiteConnection.CreateFile overwrites an existing file, so this existence check is
            // what keeps an existing database's data.
            if (!File.Exists(dbfile))
                SQLiteConnection.CreateFile(dbfile);
        }

        /// <summary>
        /// 执行脚本
        /// </summary>
        public int ExecuteSql(string sql)
        {
            // Null or empty scripts return 0 without touching the database. SaveOutStock and
            // EditPkgOutStock rely on this when their accumulated scripts stay empty.
            if (string.IsNullOrEmpty(sql))
                return 0;
            return helper.Execute(conn, sql);
        }

        /// <summary>
        /// 检查价格主子表是否有数据
        /// </summary>
        public bool isExistPrice()
        {
            // No ExitsTable check comes before the count, so this relies on PKG_PRICE already
            // existing.
            var sql = "select count(1) from PKG_PRICE ";
            return int.Parse(helper.Single(conn, sql).ToString()) > 0;
        }

        /// <summary>
        /// 创建SQLite数据表结构
        /// </summary>
        public void CreateSelectionTable()
        {
            // Plain CREATE TABLE fails if PKG_CFG already exists, which is why CreateAllTable
            // calls this only after ExitsTable returns false.
            var sql = "CREATE TABLE PKG_CFG (ItemID INTEGER, ItemName varchar, ItemType varchar, IsBuy int, IsSize int, Dimension varchar," +
                           "AltDataSource varchar, ValueList varchar, RelationField varchar, OnFeature varchar, OffFeature varchar, " +
                           "AltDataFile varchar, IsPrice int, IsPublic int" +
                           ");";
            ExecuteSql(sql);
        }

        /// <summary>
        /// 获取产品SKU库存信息
        /// </summary>
        public string GetProdStockin()
        {
            // Starts as an empty string, so a missing or empty table returns an empty string,
            // whereas GetPriceParams returns null in that case.
            var json = "";
            if (ExitsTable("PKG_JSON"))
            {
                string sql = "SELECT JSON FROM PKG_JSON;";
                var dt = helper.Query(conn, sql).Tables[0];
                if (dt.Rows.Count > 0)
                {
                    json = dt.Rows[0][0].ToString();
                }
            }
            return json;
        }

        /// <summary>
        /// 获取数据表数量
        /// </summary>
        public int GetDataTbCount()
        {
            // DISTINCT counts each AltDataSource value once, and NULL counts as one more value.
            // Rows with ItemID 1003 are left out.
            var sql = "SELECT DISTINCT AltDataSource FROM PKG_CFG where itemid != 1003;";
            var dt = helper.Query(conn, sql).Tables[0];
            return dt.Rows.Count;
        }

        /// <summary>
        /// 最大ID
        /// </summary>
        public int GetItemID()
        {
            // MAX always yields one row. On an empty table its value is NULL, which ToString turns
            // into an empty string, so the ID stays 1. With a current maximum of 1005 the result
            // is 1006.
            var sql = "SELECT MAX(ItemID) ItemID  FROM PKG_CFG ;";
            var dt = helper.Query(conn, sql).Tables[0];
            int itemid = 1;
            if (!string.IsNullOrEmpty(dt.Rows[0][0].ToString()))
            {
                itemid = int.Parse(dt.Rows[0][0].ToString()) + 1;
            }
            return itemid;
        }

        /// <summary>
        /// 查询项目ID
        /// </summary>
        public int GetItemIDbyName(string ItemName)
        {
            // The name is escaped and placed inside the literal. If several items share the name,
            // the first returned row decides.
            var sql = "SELECT ItemID   FROM PKG_CFG where ItemName='" + SqlEscape(ItemName) + "';";
            var dt = helper.Query(conn, sql).Tables[0];
            int itemid = 1;
            // The query returns zero rows when the name is missing, and the ID then stays 1.
            if (dt.Rows.Count > 0 && !string.IsNullOrEmpty(dt.Rows[0][0].ToString()))
            {
                itemid = int.Parse(dt.Rows[0][0].ToString());
            }
            return itemid;
        }

        /// <summary>
        /// 获取所有数据表
        /// </summary>
        public DataTable GetTable()
        {
            // Only items with ItemID 2000 or above count here, the complement of the ItemID below
            // 2000 range that isExistItem searches.
            var sql = "SELECT distinct AltDataSource  FROM PKG_CFG where ItemID >= 2000;";
            var dt = helper.Query(conn, sql).Tables[0];
            return dt;
        }

        public bool isExistItem(string ItemName)
        {
            var sql = "SELECT count(1)  FROM PKG_CFG where ItemID < 2000 and ItemName ='{0}';";
            // string.Format puts the escaped name into {0}. Any quote in the name is doubled, so
            // it stays part of the literal.
            sql = string.Format(sql, SqlEscape(ItemName));
            var dt = helper.Query(conn, sql).Tables[0];
            return int.Parse(dt.Rows[0][0].ToString()) > 0;
        }

        public bool isExistSkuCode()
        {
            string sql = "SELECT count(1)  FROM PKG_CFG where ItemID=1003;";
            var dt = helper.Query(conn, sql).Tables[0];
            return int.Parse(dt.Rows[0][0].ToString()) > 0;
        }

        public static string GetDbFilePath(string prodid)
        {
            // Splits the product ID into a two-character folder and a four-character folder, so
            // prodid needs at least six characters or Substring throws. For AB1234X the path is
            // Config.FilePath/pkg/AB/1234/AB1234X/db/ProdSku.db.
            var dbPath = Config.FilePath + @"/pkg/" + prodid.Substring(0, 2) + @"/" + prodid.Substring(2, 4) + @"/" + prodid + @"/db/ProdSku.db";
            return dbPath;
        }

        /// <summary>
        /// 根据产品型号创建数据库文件
        /// </summary>
        public static void CreateDbFile(string prodid)
        {
            // Only an empty file is made here. No tables exist until CreateAllTable or the Create
            // methods run.
            var dbfile = GetDbFilePath(prodid);
            if (!File.Exists(dbfile))
                SQLiteConnection.CreateFile(dbfile);
        }

        /// <summary>
        /// 创建SQLite数据表PKG_INFO_SKU
        /// </summary>
        public int CreateTable()
        {
            // SkuID is a fixed four-character key that GetSkuID fills with zero-padded base-36
            // text. There is no IF NOT EXISTS, so CreateAllTable checks ExitsTable before calling
            // this.
            var sql = "create table PKG_INFO_SKU(SkuID  char(4) not null ,SkuName varchar(50) not null,SkuFilterParams  text not null); ";
            return helper.Execute(conn, sql);
        }

        /// <summary>
        /// 判断sku名称是否存在
        /// </summary>
        public string isExits(string SkuName)
        {
            var sql = "select skuid from pkg_info_sku where skuname=@skuname";
            var param = new SQLiteParameter[]
            {
                new SQLiteParameter("@skuname",SkuName)
            };
            // A null result becomes an empty string, so callers test for an empty string rather
            // than null to learn that the name is free.
            var obj = helper.Single(conn, sql, param);
            return obj == null ? "" : obj.ToString();
        }

        /// <summary>
        /// 判断表是否存在
        /// </summary>
        public bool ExitsTable(string tbName)
        {
            // sqlite_master lists every schema object. The type filter keeps an index or view with
            // the same name from counting, and the name is escaped because it is spliced into the
            // literal.
            var sqlMaster = "SELECT COUNT(*) FROM sqlite_master where type='table' and name='" + SqlEscape(tbName) + "'";
            int tbNum = int.Parse(helper.Single(conn, sqlMaster).ToString());
            return tbNum > 0;
        }

        /// <summary>
        /// 保存已选特征SKU
        /// </summary>
        public string SavePkgInfoSku(string SkuFilterParams, string ProdID, string SkuName)
        {
            var sql = "insert into PKG_INFO_SKU (SkuID,SkuName,SkuFilterParams) values (@SkuID,@SkuName,@SkuFilterParams);";
            //获取ID
            var skuid = this.GetSkuID();
            var param = new SQLiteParameter[]
            {
                new SQLiteParameter("@SkuID",skuid),
                new SQLiteParameter("@SkuName",SkuName),
                new SQLiteParameter("@SkuFilterParams",SkuFilterParams)
            };
            helper.Execute(conn, sql, param);
            return skuid;
        }

        /// <summary>
        /// 删除临时数据
        /// </summary>
        public int DelPkgInfoSku()
        {
            // Removes every row but keeps the table, so the next SavePkgInfoSku call starts again
            // at 0001 through GetSkuID.
            var sql = "delete from PKG_INFO_SKU ;";
            return helper.Execute(conn, sql);
        }

        /// <summary>
        /// 查询已选SKU
        /// </summary>
        public DataTable GetPkgInfoSku(string ProdID)
        {
            var sql = "select SkuID,SkuName,SkuFilterParams FROM PKG_INFO_SKU";
            var dt = helper.Query(conn, sql).Tables[0];
            return dt;
        }

        /// <summary>
        /// 最大SkuID
        /// </summary>
        public string GetSkuID()
        {
            // On an empty table MAX yields one NULL row. Its empty text converts to 0, so the
            // first ID is 1, padded to 0001. MAX compares the stored text, which follows numeric
            // order because every ID is padded to four characters and digits sort before
            // upper-case letters.
            var sql = "SELECT MAX(SkuID) FROM PKG_INFO_SKU";
            string SkuID = "0001";
            var dt = helper.Query(conn, sql).Tables[0];
            if (dt.Rows.Count > 0)
            {
                // Worked example: 001Z converts to 71. Plus one gives 72, which ConvertTo36 writes
                // as 20, and padding makes 0020.
                SkuID = ConvertTo36(ConvertTo10(dt.Rows[0][0].ToString()) + 1).PadLeft(4, '0');
            }
            return SkuID;
        }

        /// <summary>
        /// 最大SkuID的名称
        /// </summary>
        public string GetSkuName()
        {
            // The subquery picks the highest SkuID, so this returns that row's name, or an empty
            // string when the table is empty.
            var sql = "SELECT skuname from PKG_INFO_SKU where skuid = (SELECT max(skuid) FROM PKG_INFO_SKU)";
            string skuname = "";
            var dt = helper.Query(conn, sql).Tables[0];
            if (dt.Rows.Count > 0)
            {
                skuname = dt.Rows[0][0].ToString();
            }
            return skuname;
        }


        public string ConvertTo36(int val)
        {
            // Digits are taken least significant first with % 36 and put in front of the text
            // built so far. For 1295 the remainder is 35 (Z), then 35 is below 36 and adds another
            // Z, giving ZZ. Zero skips the loop and returns 0, and a negative value returns an
            // empty string.
            string valstr = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            string arr36 = "";
            while (val >= 36)
            {
                arr36 = valstr[val % 36] + arr36;
                val = val / 36;
            }
            if (val >= 0)
                arr36 = valstr[val] + arr36;
            return arr36;
        }

        #region 转10进制

        public int ConvertTo10(string str)
        {
            string arrstr = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            int temp = 0;
            int n = str.Length;
            // Walks from the last character, whose place weight is 36^0, towards the first. For
            // 1A, the A adds 10 and the 1 adds 36, giving 46. A character outside the table has
            // IndexOf -1 and so subtracts its place weight, and an empty string gives 0.
            for (int i = n; i > 0; i--)
            {
                temp += arrstr.IndexOf(str[i - 1]) * Convert.ToInt32(Math.Pow(36, n - i));
            }
            return temp;
        }

        #endregion

        /// <summary>
        /// 按skuname查询SKuID
        /// </summary>
        public string GetSkuIDBySkuName(string dbfile, string skuname)
        {
            string skuid = "";
            // Takes the first match when several SKUs share a name, and returns an empty string
            // when none does.
            var sql = "SELECT SkuID FROM PKG_INFO_SKU where SkuName='" + SqlEscape(skuname) + "'";
            var dt = helper.Query(conn, sql).Tables[0];
            if (dt.Rows.Count > 0)
            {
                skuid = dt.Rows[0][0].ToString();
            }
            return skuid;
        }

        /// <summary>
        /// 按skuname查询SkuFilterPara
        /// </summary>
        public string GetSkuFilterParaBySkuName(string dbfile, string skuname)
        {
            string skuFilterParams = "";
            // Returns the stored filter text of the first row with that name, or an empty string
            // when none matches.
            var sql = "SELECT SkuFilterParams FROM PKG_INFO_SKU where SkuName='" + SqlEscape(skuname) + "'";
            var dt = helper.Query(conn, sql).Tables[0];
            if (dt.Rows.Count > 0)
            {
                skuFilterParams = dt.Rows[0][0].ToString();
            }
            return skuFilterParams;
        }

        /// <summary>
        /// 按特征SKU查询对应数据
        /// </summary>
        public DataTable skuinfo(string sql)
        {
            // Runs the caller's SQL text as given and returns its first result table.
            var dt = helper.Query(conn, sql).Tables[0];
            return dt;
        }

        /// <summary>
        /// 查询价格
        /// </summary>
        /// <returns>范围值</returns>
        public string GetProdPrice(string sql)
        {
            // The query must return the maximum price in its first column and the minimum in its
            // second. Equal values collapse to one value, so 12 and 12 give 12, while 15 and 9
            // give 15~9. No rows gives just ~.
            string maxPrice = "";
            string minPrice = "";
            var dt = helper.Query(conn, sql).Tables[0];
            if (dt.Rows.Count > 0)
            {
                maxPrice = dt.Rows[0][0].ToString();
                minPrice = dt.Rows[0][1].ToString();
                if (maxPrice == minPrice)
                {
                    return maxPrice;
                }
            }
            return maxPrice + "~" + minPrice;
        }

        /// <summary>
        /// 保存出库单
        /// </summary>
        public int SaveOutStock(OutStockEntity entity)
        {
            // Makes sure PKG_INFO_SKU, PKG_CFG, PKG_OutStock and Col_Field exist before any
            // insert. PKG_OutStockDetail is handled below because its columns depend on the
            // entity.
            CreateAllTable();
            var outInfo = entity.OutStockInfo;
            var outStockId = Guid.NewGuid().ToString();
            // Both timestamps come from SQLite's datetime('now'), so the entity's CreateTime and
            // ModifyTime are not read. Text fields are escaped, and numbers are written unquoted.
            var sqlOut = $@"insert into PKG_OutStock(ID,ProdID,ProdName,SkuID,SkuName,Number,CreateUser,CreateTime,ModifyUser,ModifyTime,IsDelete,CompId,CompName)
                           values('{outStockId}','{SqlEscape(outInfo.ProdID)}','{SqlEscape(outInfo.ProdName)}','{SqlEscape(outInfo.SkuID)}','{SqlEscape(outInfo.SkuName)}','{outInfo.Number}',{outInfo.CreateUser},datetime('now'),{outInfo.ModifyUser},
                           datetime('now'),{outInfo.IsDelete},{outInfo.CompId},'{SqlEscape(outInfo.CompName)}');";
            this.ExecuteSql(sqlOut);
            #region 新增
            // On the first order, the detail table is built with exactly the columns this entity
            // needs. With two detail items and one selection item it gets OutStockID, col1, col2
            // and col3. Col_Field gains (col1, field, 1), (col2, field, 1) and (col3, field, 2).
            if (!ExitsTable("PKG_OutStockDetail"))
            {
                var index = 1;
                var createSql = "OutStockID varchar,";
                var insertValue = $"'{outStockId}',";
                var fieldSql = "insert into Col_Field(colName,fieldName,type)values('{0}','{1}',{2});";
                var insertSql = "";
                entity.OutStockDetail.ForEach(x =>
                {
                    // Both lambdas capture index, so selection columns continue the numbering
                    // where detail columns stopped.
                    var colname = $"col{index}";
                    createSql += $"{colname} varchar,";
                    insertValue += $"'{SqlEscape(x.Value)}',";
                    insertSql += string.Format(fieldSql, colname, SqlEscape(x.Field), 1);
                    index++;
                });
                entity.OutStockSelection.ForEach(x =>
                {
                    var colname = $"col{index}";
                    createSql += $"{colname} varchar,";
                    insertValue += $"'{SqlEscape(x.Value)}',";
                    insertSql += string.Format(fieldSql, colname, SqlEscape(x.Field), 2);
                    index++;
                });
                //插入列定义
                ExecuteSql(insertSql);
                //创建表
                if (!string.IsNullOrEmpty(createSql))
                {
                    // createSql always holds at least the OutStockID column, so the table has one
                    // more column than there are items.
                    createSql = $"CREATE TABLE PKG_OutStockDetail({createSql.TrimEnd(',')});";
                    this.ExecuteSql(createSql);
                }
                //插入值
                if (!string.IsNullOrEmpty(insertValue))
                {
                    // No column list is given, so the values must follow the creation order:
                    // OutStockID first, then detail values, then selection values.
                    insertSql = $"INSERT INTO PKG_OutStockDetail VALUES({insertValue.TrimEnd(',')})";
                    ExecuteSql(insertSql);
                }
            }
            #endregion
            #region 已有
            else
            {
                // Col_Field has one row per generated colN, so its row count is the highest number
                // used. Three rows make the next new column col4.
                var index = GetColCount() + 1;
                var insertValue = $"'{outStockId}',";
                var fieldSql = "insert into Col_Field(colName,fieldName,type)values('{0}','{1}',{2});";
                var insertSql = "";
                var col = "OutStockID,";
                var updateCol = "";
                entity.OutStockDetail.ForEach(x =>
                {
                    // An item without Col is new. Its column is added to the table at once with
                    // ALTER TABLE, and its mapping is queued for Col_Field.
                    if (string.IsNullOrEmpty(x.Col))
                    {
                        var colname = $"col{index}";
                        col += $"{colname},";
                        AddField(colname);
                        insertValue += $"'{SqlEscape(x.Value)}',";
                        insertSql += string.Format(fieldSql, colname, SqlEscape(x.Field), 1);
                        index++;
                    }
                    else
                    {
                        // An item that names a column writes into it, quoted as an identifier.
                        // Detail items also queue a rename of that column's field name.
                        col += $"{SqlIdentifier(x.Col)},";
                        insertValue += $"'{SqlEscape(x.Value)}',";
                        updateCol += $"update Col_Field set fieldName='{SqlEscape(x.Field)}' where colName='{SqlEscape(x.Col)}';";
                    }
                });
                entity.OutStockSelection.ForEach(x =>
                {
                    if (string.IsNullOrEmpty(x.Col))
                    {
                        var colname = $"col{index}";
                        col += $"{colname},";
                        AddField(colname);
                        insertValue += $"'{SqlEscape(x.Value)}',";
                        insertSql += string.Format(fieldSql, colname, SqlEscape(x.Field), 2);
                        index++;
                    }
                    else
                    {
                        // Selection items that name a column only supply a value, and their
                        // Col_Field name is left as it was.
                        col += $"{SqlIdentifier(x.Col)},";
                        insertValue += $"'{SqlEscape(x.Value)}',";
                    }
                });
                //插入列定义
                ExecuteSql(insertSql);
                //插入值
                if (!string.IsNullOrEmpty(insertValue))
                {
                    // The explicit column list lets the row leave out columns this entity does not
                    // mention, and those stay NULL.
                    insertSql = $"INSERT INTO PKG_OutStockDetail({col.TrimEnd(',')}) VALUES({insertValue.TrimEnd(',')})";
                    ExecuteSql(insertSql);
                }
                // Field-name renames run after the row is written. An empty script is skipped by
                // ExecuteSql.
                ExecuteSql(updateCol);
            }
            #endregion
            // Returns 1 whenever the method finishes, without reporting how many rows were
            // written.
            return 1;
        }

        /// <summary>
        /// 修改出库单
        /// </summary>
        public int EditPkgOutStock(OutStockEntity entity)
        {
            var outInfo = entity.OutStockInfo;
            var outStockId = entity.OutStockInfo.ID;
            // Only the count, modifier, company and modify time change; ProdID, SkuID and
            // CreateTime keep their saved values. Number is written unquoted as an integer.
            var sqlOut = $@"update PKG_OutStock set Number={outInfo.Number},ModifyUser={outInfo.ModifyUser},ModifyTime=datetime('now'),CompId={outInfo.CompId},CompName='{SqlEscape(outInfo.CompName)}' 
                            where ID ='{SqlEscape(outStockId)}' ;";
            this.ExecuteSql(sqlOut);
            // New columns are numbered the same way as in SaveOutStock. This method creates no
            // tables, so PKG_OutStockDetail and Col_Field must already exist for the ALTER and
            // insert statements.
            var index = GetColCount() + 1;
            var fieldSql = "insert into Col_Field(colName,fieldName,type)values('{0}','{1}',{2});";
            var insertSql = "";
            var updateSql = "";
            var updateCol = "";
            entity.OutStockDetail.ForEach(x =>
            {
                if (string.IsNullOrEmpty(x.Col))
                {
                    var colname = $"col{index}";
                    AddField(colname);
                    insertSql += string.Format(fieldSql, colname, SqlEscape(x.Field), 1);
                    // A new column gets its value through the SET list of the single update below
                    // rather than through an insert, since the order's detail row already exists.
                    updateSql += $" {colname}='{SqlEscape(x.Value)}',";
                    index++;
                }
                else
                {
                    updateSql += $" {SqlIdentifier(x.Col)}='{SqlEscape(x.Value)}',";
                    updateCol += $"update Col_Field set fieldName='{SqlEscape(x.Field)}' where colName='{SqlEscape(x.Col)}';";
                }
            });
            entity.OutStockSelection.ForEach(x =>
            {
                if (string.IsNullOrEmpty(x.Col))
                {
                    var colname = $"col{index}";
                    AddField(colname);
                    insertSql += string.Format(fieldSql, colname, SqlEscape(x.Field), 2);
                    updateSql += $" {colname}='{SqlEscape(x.Value)}',";
                    index++;
                }
                else
                {
                    updateSql += $" {SqlIdentifier(x.Col)}='{SqlEscape(x.Value)}',";
                }
            });
            //插入列定义
            ExecuteSql(insertSql);
            //插入值
            if (!string.IsNullOrEmpty(updateSql))
            {
                // All changed columns are set in one UPDATE on the row whose OutStockID matches.
                // When both lists are empty, the SET list stays empty and no update runs.
                updateSql = $"update PKG_OutStockDetail set {updateSql.TrimEnd(',')} where OutStockID='{SqlEscape(outStockId)}';";
                ExecuteSql(updateSql);
            }
            ExecuteSql(updateCol);
            return 1;
        }

        /// <summary>
        /// 获取配置列数量
        /// </summary>
        public int GetColCount()
        {
            // Returns 0 when Col_Field is missing, so numbering then starts at col1.
            if (!ExitsTable("Col_Field"))
                return 0;
            var sql = "SELECT * FROM Col_Field ;";
            var dt = helper.Query(conn, sql).Tables[0];
            return dt.Rows.Count;
        }

        /// <summary>
        /// 获取配置列-KEY/VALUE
        /// </summary>
        public DataTable GetCol()
        {
            // A missing table gives an empty DataTable, so callers such as GetList can call Select
            // on the result without a null check.
            if (!ExitsTable("Col_Field"))
                return new DataTable();
            var sql = "SELECT * FROM Col_Field ;";
            var dt = helper.Query(conn, sql).Tables[0];
            return dt;
        }

        /// <summary>
        /// 创建单据主表
        /// </summary>
        public void CreatePkgOutStock()
        {
            var sql = @"create table if not exists PKG_OutStock
                        (
                           ID                   varchar,
                           ProdID               varchar,
                           ProdName             varchar,
                           SkuID                varchar,
                           SkuName              varchar,
                           Number               int default 0,
                           CreateUser           int,
                           CreateTime           datetime,
                           ModifyUser           int,
                           ModifyTime           datetime,
                           CompId               int,
                           CompName             varchar,
                           IsDelete             int default 0,
                           primary key (ID)
                        )";
            this.ExecuteSql(sql);
        }

        /// <summary>
        /// 创建配置列
        /// </summary>
        public void CreateCol_Field()
        {
            var sql = @"create table if not exists Col_Field
                        (
                          ID INTEGER ,
                          colName varchar,
                          fieldName varchar,
                          Type int,
                          primary key(ID)
                        );";
            this.ExecuteSql(sql);
        }

        /// <summary>
        /// 添加字段
        /// </summary>
        public void AddField(string fieldName)
        {
            // Brackets quote the column name for SQLite, and surrounding spaces are trimmed first.
            // Every added column is varchar and holds NULL in existing rows.
            var sql = "alter table PKG_OutStockDetail add [" + fieldName.Trim() + "] varchar";
            ExecuteSql(sql);
        }

        /// <summary>
        /// 根据型号统计数量
        /// </summary>
        public int GetNumber(string prodId)
        {
            if (!ExitsTable("PKG_OutStock"))
                return 0;
            // Sums Number across every order row. SUM over no rows is NULL, which reads as an
            // empty string and returns 0.
            var sql = "SELECT sum(Number) FROM PKG_OutStock;";
            var dt = helper.Query(conn, sql).Tables[0];
            var sum = dt.Rows[0][0].ToString();
            return string.IsNullOrEmpty(sum) ? 0 : int.Parse(sum);
        }

        /// <summary>
        /// 出库单列表
        /// </summary>
        public DataTable GetList(int page, int count, out int total, List<SkuEntity> skuList, DateTime? startDate = null, DateTime? endDate = null)
        {
            // page counts from 1: page 3 with count 20 skips 40 rows and produces LIMIT 40, 20.
            int skip = (page - 1) * count;
            var strWhere = "";
            if (startDate != null)
            {
                // Bounds use the yyyy-MM-dd HH:mm:ss layout that datetime('now') stores, so
                // comparing the text orders them by time. Both bounds are inclusive.
                strWhere += $" and p.CreateTime>='{startDate?.ToString("yyyy-MM-dd HH:mm:ss")}' ";
            }
            if (endDate != null)
            {
                strWhere += $" and p.CreateTime<='{endDate?.ToString("yyyy-MM-dd HH:mm:ss")}' ";
            }
            var dtCol = this.GetCol();
            skuList.ForEach(x =>
            {
                if (!string.IsNullOrEmpty(x.id))
                {
                    // Each filter names a display field, and its colN is looked up in Col_Field. A
                    // filter whose field has no mapping is dropped.
                    var drs = dtCol.Select($"fieldName='{SqlEscape(x.id)}'");
                    if (drs.Length > 0)
                    {
                        strWhere += $" and d.{drs[0]["colName"].ToString()}='{SqlEscape(x.value)}' ";
                    }
                }
            });
            // The LEFT JOIN keeps headers that have no detail row, and 1=1 lets every filter begin
            // with "and". Each row also gets an empty CreateUserName column.
            var sql = $"select p.*,'' CreateUserName,d.* from PKG_OutStock p LEFT JOIN PKG_OutStockDetail d on p.ID=d.OutStockID where 1=1 {strWhere} ";
            // The count wraps the unpaged query, so total counts every match while the page holds
            // at most count rows.
            var sqlTotal = $"select count(1) from ({sql}) a ";
            sql += $" order by p.CreateTime desc LIMIT {skip}, {count} ";
            var dtTotal = helper.Query(conn, sqlTotal).Tables[0];
            total = int.Parse(dtTotal.Rows[0][0].ToString());
            var dt = helper.Query(conn, sql).Tables[0];
            // Generated colN headers are renamed to their Col_Field field names, so callers see
            // display names. Columns with no mapping keep their names.
            foreach (DataColumn item in dt.Columns)
            {
                var drs = dtCol.Select($"colName='{item.ColumnName}'");
                if (drs.Length > 0)
                {
                    item.ColumnName = drs[0]["fieldName"].ToString();
                }
            }
            return dt;
        }

        /// <summary>
        /// 查询列配置
        /// </summary>
        public List<OutStockDetailModel> GetDetailField(string prodId)
        {
            // Returns null, not an empty list, when Col_Field is missing. Otherwise it returns
            // only type 1 (detail) mappings and never selection ones.
            if (!this.ExitsTable("Col_Field"))
                return null;
            List<OutStockDetailModel> listModel = new List<OutStockDetailModel>();
            var sql = "select * from Col_Field where type=1;";
            var dt = helper.Query(conn, sql).Tables[0];
            foreach (DataRow item in dt.Rows)
            {
                var model = new OutStockDetailModel();
                model.Col = item["colName"].ToString();
                model.Field = item["fieldName"].ToString();
                listModel.Add(model);
            }
            return listModel;
        }

        /// <summary>
        /// 检查出库单数量
        /// </summary>
        public int ExitsOutStock()
        {
            // A missing table returns 0, the same as a table with no orders.
            if (!this.ExitsTable("PKG_OutStock"))
                return 0;
            var sql = "select count(1) from PKG_OutStock;";
            var dt = helper.Query(conn, sql).Tables[0];
            return int.Parse(dt.Rows[0][0].ToString());
        }

        /// <summary>
        /// 查询出库单信息
        /// </summary>
        public PkgOutStockModel GetOutStockInfo(string outStockId)
        {
            // When no order matches, this model comes back with ID null and Number 0, so callers
            // can test ID to see whether a row was found.
            PkgOutStockModel model = new PkgOutStockModel();
            var sql = $"select * from PKG_OutStock where ID='{SqlEscape(outStockId)}';";
            var dt = helper.Query(conn, sql).Tables[0];
            if (dt.Rows.Count > 0)
            {
                model.ID = outStockId;
                model.ProdID = dt.Rows[0]["ProdID"].ToString();
                model.ProdName = dt.Rows[0]["ProdName"].ToString();
                model.SkuID = dt.Rows[0]["SkuID"].ToString();
                model.SkuName = dt.Rows[0]["SkuName"].ToString();
                model.Number = int.Parse(dt.Rows[0]["Number"].ToString());
                model.IsDelete = int.Parse(dt.Rows[0]["IsDelete"].ToString());
                model.CompId = int.Parse(dt.Rows[0]["CompId"].ToString());
                model.CompName = dt.Rows[0]["CompName"].ToString();
                return model;
            }
            return model;
        }

        /// <summary>
        /// 查询出库单参数
        /// </summary>
        public DataTable GetOutStockDetail(string outStockId)
        {
            // Returns the raw detail row with colN headers. Unlike GetList, this does not rename
            // columns to field names.
            var sql = $"select * from PKG_OutStockDetail where OutStockID='{SqlEscape(outStockId)}';";
            var dt = helper.Query(conn, sql).Tables[0];
            return dt;
        }



        #region 辅助方法

        public static SQLiteConnection GetPordConnection(string dbfile)
        {
            var conStr = string.Format("Data Source={0};Initial Catalog=sqlite;Integrated Security=True;Max Pool Size=100;Password=<db-password>;", dbfile);
            try
            {
                // OpenAndReturn opens the connection before handing it back, so callers receive a
                // connection that is already open.
                return new SQLiteConnection(conStr).OpenAndReturn();
            }
            catch (Exception ex)
            {
                // An open failure is wrapped in a new exception whose message keeps the SQLite
                // text, with the original exception as its inner exception.
                throw new Exception("未找到可用的模型数据！" + ex.Message, ex);
            }
        }

        /// <summary>
        /// 转义SQL字符串值
        /// </summary>
        private static string SqlEscape(string value)
        {
            // Doubles each single quote so the text can sit inside a quoted literal: it's becomes
            // it''s. Null stays null and interpolates as nothing, giving an empty literal.
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// 引用SQL列名
        /// </summary>
        private static string SqlIdentifier(string name)
        {
            // Wraps the name in double quotes and doubles any inner ones, so col3 becomes "col3".
            // Null becomes an empty quoted name.
            return "\"" + (name ?? "").Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// 创建表
        /// </summary>
        private void CreateAllTable()
        {
            // Each table is created only when missing, since CreateTable and CreateSelectionTable
            // use plain CREATE TABLE. A failure is replaced by an exception naming the table, and
            // the original exception is not kept.
            if (!ExitsTable("PKG_INFO_SKU"))
            {
                try
                {
                    this.CreateTable();
                }
                catch
                {
                    throw new Exception("创建PKG_INFO_SKU失败。。。。。。");
                }
            }
            if (!ExitsTable("PKG_CFG"))
            {
                try
                {
                    this.CreateSelectionTable();
                }
                catch
                {
                    throw new Exception("创建PKG_CFG失败。。。。。。");
                }
            }
            if (!ExitsTable("PKG_OutStock"))
            {
                try
                {
                    this.CreatePkgOutStock();
                }
                catch
                {
                    throw new Exception("创建PKG_OutStock失败。。。。。。");
                }
            }
            if (!ExitsTable("Col_Field"))
            {
                try
                {
                    this.CreateCol_Field();
                }
                catch
                {
                    throw new Exception("创建Col_Field失败。。。。。。");
                }
            }
        }


        #endregion
    }

    #region Model

    namespace Models.OutStock
    {

        /// <summary>
        /// Input to SaveOutStock and EditPkgOutStock. OutStockInfo fills the header row, and both
        /// lists become detail columns: detail items as Col_Field type 1, selection items as type
        /// 2. Both lists must be non-null, even when empty.
        /// </summary>
        public class OutStockEntity
        {
            public List<OutStockDetailModel> OutStockDetail { get; set; }
            public List<OutStockSelectionModel> OutStockSelection { get; set; }
            public PkgOutStockModel OutStockInfo { get; set; }
        }

        /// <summary>
        /// An empty Col means a new colN is created for Field. Otherwise Col names an existing
        /// column that receives Value.
        /// </summary>
        public class OutStockDetailModel
        {
            public string Col { get; set; }
            public string Field { get; set; }
            public string Value { get; set; }
        }

        /// <summary>
        /// Same shape as the detail model, but stored as Col_Field type 2, and its Field never
        /// renames an existing column.
        /// </summary>
        public class OutStockSelectionModel
        {
            public string Col { get; set; }
            public string Field { get; set; }
            public string Value { get; set; }
        }

        public class OutStockSkuModel
        {
            /// <summary>
            /// 产品编码
            /// </summary>
            public string ProdID { get; set; }
            public int ParamID { get; set; }
            public List<OutStockSkuModelKey> SelConfigs { get; set; } = new List<OutStockSkuModelKey>();
        }
        public class OutStockSkuModelKey
        {
            /// <summary>
            /// 项目ID
            /// </summary>
            public int ID { get; set; }
            /// <summary>
            /// 项目Key
            /// </summary>
            public string Name { get; set; }
            /// <summary>
            /// 项目值
            /// </summary>
            public string Value { get; set; }
        }

        /// <summary>
        /// The save and edit methods never write CreateTime or ModifyTime from here, since they
        /// stamp times with datetime('now'), and GetOutStockInfo does not fill them.
        /// </summary>
        public class PkgOutStockModel
        {
            public string ID { get; set; }
            public string ProdID { get; set; }
            public string ProdName { get; set; }
            public string SkuID { get; set; }
            public string SkuName { get; set; }
            public int Number { get; set; } = 0;
            public int CreateUser { get; set; }
            public string CreateTime { get; set; }
            public int ModifyUser { get; set; }
            public string ModifyTime { get; set; }
            public int IsDelete { get; set; }
            public int CompId { get; set; }
            public string CompName { get; set; }
        }

        /// <summary>
        /// GetList matches id against a Col_Field field name and value against that column. An
        /// empty id is skipped.
        /// </summary>
        public class SkuEntity
        {
            public string id { get; set; }
            public string value { get; set; }
        }
    }

    #endregion
}
