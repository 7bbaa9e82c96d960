/*
 * Works out a product package's display price and deposit, from a per-product SQLite price table
 * when one exists and otherwise from the package info. The constructor opens a helper only if the
 * product's ProdSku.db file exists. GetPrice then uses FilterItem to keep the selections that
 * match columns of PKG_PRICE_DETAIL and builds a WHERE clause from them. The matched rows become a
 * single price or a min~max range. Amounts are integer cents, formatted by ToYuan.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.IO;
using System.Linq;

namespace Galrarix.Api
{
    public class ProdPrice
    {
        /// <summary>
        /// Stays null when the database file is missing; GetPrice and FilterItem both check for
        /// that.
        /// </summary>
        private readonly SQLiteHelper _helper;

        public ProdPrice(string prodid)
        {
            if (File.Exists(Config.GetProdPath(prodid) + "/db/ProdSku.db"))
            {
                _helper = SQLiteHelper.GetPriceHelper(prodid);
            }
        }

        /// <summary>
        /// 获取价格
        /// </summary>
        /// <param name="listItemValue"></param>
        /// <param name="pkginfo"></param>
        /// <returns></returns>
        public PriceModel GetPrice(List<ItemValue> listItemValue, dynamic pkginfo)
        {
            //兼容旧产品
            if (_helper == null)
            {
                // Deposit is Price times PayRatio converted to cents, e.g. Price 10000 and
                // PayRatio 0.3 give 3000, shown as "30.00".
                return new PriceModel()
                {
                    Price = ToYuan(pkginfo.Price),
                    Deposit = ToYuan(Convert.ToInt32(pkginfo.Price * pkginfo.PayRatio)),
                    RangePrice = ""
                };
            }

            var price = "";
            //价格
            var sql = "select count(1) from sqlite_master where type='table' AND name='PKG_PRICE_DETAIL'";
            // The query returns the table count, and a nonzero count means PKG_PRICE_DETAIL
            // exists.
            var result = _helper.Single(sql);
            var isExists = Convert.ToBoolean(result);
            if (isExists)
            {
                var priceItems = FilterItem(listItemValue);
                var stb = new StringBuilder("select 价格 from PKG_PRICE_DETAIL WHERE ");
                foreach (var item in priceItems)
                {
                    //判断值为空直接过滤
                    if (string.IsNullOrEmpty(item.Value))
                    {
                        continue;
                    }

                    // Closing brackets are doubled for the bracketed column name and single quotes
                    // for the string literal.
                    var name = item.Name.Replace("]", "]]");
                    var value = item.Value.Replace("'", "''");
                    // Edit items are numeric inputs and must fall within the column pair
                    // name_Min..name_Max; other items must match their column exactly.
                    if (item.Type == ItemType.Edit)
                    {
                        stb.Append(" cast([" + name + "_Min] as int)<=cast('" + value + "' as real) AND ");
                        stb.Append(" cast([" + name + "_Max] as int)>=cast('" + value + "' as real) AND ");
                    }
                    else
                    {
                        stb.Append(" [" + name + "]='" + value + "' AND ");
                    }
                }
                // Closes the trailing AND, and keeps the clause valid when no condition was added,
                // in which case every row matches.
                stb.Append(" 1=1 ");

                var dt = _helper.Query(stb.ToString()).Tables[0];
                if (dt.Rows.Count > 1)
                {

                    // Prices are text in cents, so they are sorted as numbers: "900" comes before
                    // "1200".
                    var sortedRows = dt.AsEnumerable().OrderBy(c => double.Parse(c.Field<string>("价格"))).ToList();
                    object objMinVal = sortedRows.FirstOrDefault()[0];
                    object objMaxVal = sortedRows.LastOrDefault()[0];
                    if (objMinVal.ToString() == objMaxVal.ToString())
                    {
                        price = objMaxVal.ToString();
                    }
                    else
                    {
                        // For example "900~1200", which is split again below to format each end.
                        price = objMinVal + "~" + objMaxVal;
                    }
                }
                else if (dt.Rows.Count == 1)
                {
                    price = dt.Rows[0][0].ToString();
                }
            }

            var deposit = "";//定金
            var rangePrice = "";//价格区间
            //计算定金
            string[] strArr;
            if ((strArr = price.Split('~')).Length >= 2)
            {
                // A range leaves Price and Deposit empty.
                rangePrice = ToYuan(int.Parse(strArr[0])) + "~" + ToYuan(int.Parse(strArr[1]));
                price = "";
            }
            else if (string.IsNullOrEmpty(price))
            {
                // No table or no matching row falls back to the package info.
                price = ToYuan(pkginfo.Price);
                deposit = ToYuan(Convert.ToInt32(pkginfo.Price * pkginfo.PayRatio));
            }
            else
            {
                // The deposit is computed from the cent value before price is replaced by its
                // formatted string.
                deposit = ToYuan(Convert.ToInt32(int.Parse(price) * pkginfo.PayRatio));
                price = ToYuan(int.Parse(price));
            }

            return new PriceModel()
            {
                Price = price,
                Deposit = deposit,
                RangePrice = rangePrice
            };
        }

        /// <summary>
        /// 金额转换。分转元
        /// </summary>
        /// <param name="money"></param>
        /// <returns></returns>
        public static string ToYuan(int money)
        {
            // Puts the decimal point before the last two digits and pads short values, so 5
            // becomes "005" and then "0.05", and 12345 becomes "123.45".
            var str = money.ToString();
            if (str.Length <= 2)
            {
                var temp = str.PadLeft(3, '0');
                return temp.Insert(temp.Length - 2, ".");
            }

            return str.Insert(str.Length - 2, ".");
        }

        /// <summary>
        /// 以DB表字段为准，过滤数据。兼容新旧产品
        /// </summary>
        /// <param name="listItemValue"></param>
        /// <returns></returns>
        private List<ItemValue> FilterItem(List<ItemValue> listItemValue)
        {
            if (_helper == null)
            {
                return listItemValue;
            }

            var priceItems = new List<ItemValue>();
            var sql = "PRAGMA table_info(PKG_PRICE_DETAIL);";
            var dt = _helper.Query(sql).Tables[0];
            foreach (var item in listItemValue)
            {
                var name = item.Name.Replace("'", "''");
                // DataTable.Select keeps an item if its name is a column or prefixes one with an
                // underscore, as in name_Min and name_Max.
                if (dt.Select("name='" + name + "' OR name like '" + name + "_%'").Length > 0)
                {
                    priceItems.Add(item);
                }
            }
            return priceItems;
        }
        
    }
}
