/*
 * Turns a product's configuration tables into purchase parameters, narrows them as a user picks
 * values, and turns a finished selection into model build data. Parameter rows come from two sets
 * read through the repository, one directly and one after ChangeToManualDB. A row that names a
 * data source takes its choices from a cached data table, filtered by the values of the items it
 * depends on. In FilterBuyParams, GetItem, FilterDataRow, GetItemType and FormatGridValue call
 * each other recursively. They share one itemQueue that memoizes resolved items and breaks cycles,
 * plus an ignoreQueue of items that are still unset. InitPriceRely and InitManualRely must fill
 * the dependency maps before items are resolved, and the data-table cache lives until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Galrarix.Api
{
    public class ConfigService : IDisposable
    {
        /// <summary>
        /// Every occurrence of this marker is removed from each item value just before
        /// GetBuyParamsInternal and FilterBuyParams return. In FilterBuyParams the removal comes
        /// after the completeness check, so a value holding only this marker still counts as
        /// filled.
        /// </summary>
        private const string EmptyStr = "空白";

        private string prodid;
        /// <summary>
        /// Repository for parameter sets, data tables and expression evaluation; ChangeToManualDB
        /// or ChangeToPriceDB is called on it before reads of the matching set, and it is disposed
        /// together with this service.
        /// </summary>
        private ConfigRepository dal;
        /// <summary>
        /// Dependency registry for the manual set, filled by InitManualRely and queried by
        /// GetRelyList for item ids below 2000.
        /// </summary>
        private Rely rely = new Rely();
        /// <summary>
        /// Maps a data-source table name to the ids of the price-set buy items that read from it;
        /// filled by InitPriceRely and used by GetRelyList for item ids of 2000 and up.
        /// </summary>
        private Dictionary<string, List<int>> relyPrice = new Dictionary<string, List<int>>();

        /// <summary>
        /// Cache of data-source tables keyed by table name, filled by GetDataSource; entries are
        /// kept for the service's lifetime, including any key column added on load.
        /// </summary>
        private Dictionary<string, DataSet> ds_datas_dics = new Dictionary<string, DataSet>();
        
        /// <summary>
        /// isPriceDb is handed to the repository; isInsideUser decides which IsPublic values count
        /// as visible in GetItem, GetBuyParamsInternal and FilterBuyParams.
        /// </summary>
        public ConfigService(string prodid, bool isInsideUser = false, bool isPriceDb = true)
        {
            this.prodid = prodid;
            dal = new ConfigRepository(prodid, isPriceDb);
            this.IsInsideUser = isInsideUser;
        }

        public void Dispose()
        {
            dal.Dispose();
            // The cache becomes null, so any later call that reaches GetDataSource throws; the
            // instance must not be used after Dispose.
            ds_datas_dics = null;
        }

        /// <summary>
        /// 是否是內部用戶
        /// </summary>
        bool IsInsideUser { get; set; }

        /// <summary>
        /// 获取购买配置参数
        /// </summary>
        /// <returns></returns>
        public ProductParams GetBuyParams()
        {
            // Item 1003 is kept out of the parameter list, and its value is reported as SkuName
            // only when every buy item already had a value; otherwise SkuName keeps its default.
            bool lectotypeSuccess = false;
            var genParams = GetBuyParamsInternal(ref lectotypeSuccess);
            var result = new ProductParams { LectotypeParams = genParams.Where(x => x.ID != 1003), Version = Config.GetProdVersion(prodid), CheckModel = this.CheckModel(), IsSelected = lectotypeSuccess };
            if (lectotypeSuccess)
            {
                result.SkuName = genParams.FirstOrDefault(x => x.ID == 1003)?.Value ?? "";
            }
            return result;
        }

        /// <summary>
        /// 获取购买配置参数
        /// </summary>
        /// <returns></returns>
        IEnumerable<ItemValue> GetBuyParamsInternal(ref bool lectotypeSuccess)
        {
            // Buy rows (IsBuy=1) are gathered first from the price set and then from the manual
            // set; when the price set already gave item 1003, the manual filter excludes 1003 so
            // it is not added from both sets.
            List<ItemValue> all = new List<ItemValue>();
            DataSet ds_price = dal.GetParams();
            if (ds_price != null)
            {
                foreach (DataRow row in ds_price.Tables[0].Select("IsBuy=1"))
                {
                    all.Add(GetItem(row));
                }
            }
            
            DataSet ds_manual = dal.ChangeToManualDB().GetParams();
            if (ds_manual != null)
            {
                foreach (DataRow row in ds_manual.Tables[0].Select("IsBuy=1"+(all.Exists(x=>x.ID==1003)?" and ItemID!=1003":"")))
                {
                    all.Add(GetItem(row));
                }
            }

            // Non-buy rows are added only when no buy item is left with an empty value, and the
            // check also passes when there are no buy items. Inside users see IsPublic 0 and 1,
            // others see 0 and 2, which matches the visibility rule in GetItem.
            if (all.Count == 0 || !all.Exists(x => string.IsNullOrEmpty(x.Value)))
            {
                lectotypeSuccess = true;
                if (ds_manual != null)
                {
                    foreach (DataRow row in ds_manual.Tables[0].Select("IsBuy=0 and "+
                        (IsInsideUser?"IsPublic<=1":"(IsPublic=0 or IsPublic=2)")))
                    {
                        ItemValue item = GetItem(row);
                        // Hidden non-buy rows from the manual set are dropped here, while the
                        // price-set non-buy rows below are kept whatever their type.
                        if (item.Type != ItemType.Hidden)
	                    {
                            all.Add(item);
	                    }
                    }
                }

                if (ds_price != null)
                {
                    // ChangeToPriceDB is called before these price rows go through GetItem, which
                    // may load data-source tables through the repository.
                    dal.ChangeToPriceDB();
                    foreach (DataRow row in ds_price.Tables[0].Select("IsBuy=0 and "+
                        (IsInsideUser?"IsPublic<=1":"(IsPublic=0 or IsPublic=2)")))
                    {
                        all.Add(GetItem(row));
                    }
                }
                // Grid expressions are filled from the whole list, so a placeholder can refer to
                // any item gathered above; a referenced item that is missing or has no usable
                // value leaves its placeholder in the text.
                foreach (var item in all.Where(x => !string.IsNullOrEmpty(x.Value) && x.Value.Contains("<grid")))
                {
                    item.Value = FormatGridValue(item.Value, all);
                }
            }

            all.ForEach(x =>
            {
                if (x.Value.Contains(EmptyStr))
                {
                    x.Value = x.Value.Replace(EmptyStr, "");
                }
            });
            // Ordering by !IsLectotype puts buy items first because false sorts before true, and
            // ties are ordered by ID. The query is deferred, so the ordering runs when the caller
            // enumerates it.
            var result = all.OrderBy(x => !x.IsLectotype).ThenBy(x => x.ID);
            return result;
        }

        /// <summary>
        /// Builds an item from one parameter row without looking at any selection. IsPublic "0" is
        /// visible to everyone, "1" only to inside users and "2" only to others. With a data
        /// source, ValueList names a column, and the choices are that column's distinct non-empty
        /// values over the whole table. Without a data source, ValueList itself is split on ASCII
        /// and full-width commas.
        /// </summary>
        private ItemValue GetItem(DataRow row)
        {
            string isPublic = row["IsPublic"].ToString();
            ItemValue item = new ItemValue();
            item.ID = int.Parse(row["ItemID"].ToString());
            item.Name = row["ItemName"].ToString();
            item.Type = GetItemInitType(row["ItemType"].ToString());
            item.IsLectotype = row["IsBuy"].ToString() == "1";
            item.IsPublic = isPublic == "0" || (IsInsideUser && isPublic == "1") || (!IsInsideUser && isPublic == "2");
            item.IsPrice = row["IsSize"].ToString() == "1";
            var dataSource = row["AltDataSource"].ToString();
            var valueList = row["ValueList"].ToString().Trim(new char[] { '{', '}', '[',']' });
            IEnumerable<string> values;
            if (!string.IsNullOrEmpty(dataSource))
            {
                DataSet ds_data = GetDataSource(dataSource);
                values = ds_data.Tables[0].Select().Select(x => x[valueList].ToString()).Distinct().Where(x=>!string.IsNullOrEmpty(x));
            }
            else
            {
                // An empty ValueList splits into one empty entry, so a non-Edit item then gets the
                // value "".
                values = valueList.Split(new char[] { ',', '，' });
            }
            if (values.Any())
            {
                if (item.Type == ItemType.Edit)
                {
                    // Edit items only get a hint, and only from a single literal range, returned
                    // in hundredths. For example, "1~10:0.5" gives [100, 1000, 50] and the hint
                    // "1-10#0.5". A step of 100 (1.00) is left out of the hint, so "1~10" gives
                    // "1-10".
                    if(values.Count()==1 && !values.First().Contains("<grid")){
                        int[] range = GetItemIntRange(values.First(), null, null, null, null, false);
                        if (range[2] == 100)
                        {
                            item.Hint = (range[0] / 100f).ToString("0.##") + "-" + (range[1] / 100f).ToString("0.##");
                        }
                        else
                        {
                            item.Hint = (range[0] / 100f).ToString("0.##") + "-" + (range[1] / 100f).ToString("0.##") + "#" + (range[2] / 100f).ToString("0.##");
                        }
                    }
                }
                else
                {
                    // A single choice becomes the value at once. Only Combo and Disabled items
                    // keep the choice list, so a Hidden item with several choices ends up with
                    // neither.
                    if (values.Count() == 1)
                    {
                        item.Value = values.First();
                    }
                    if (item.Type == ItemType.Combo || item.Type == ItemType.Disabled)
                    {
                        item.Values.AddRange(values);
                    }
                }
            }
            return item;
        }

        /// <summary>
        /// 检查模型文件是否存在
        /// </summary>
        /// <returns></returns>
        public CheckModelResult CheckModel()
        {
            // ExistFeature is 1 when mx.mdprt is in the product's model folder. ExistStep is 1
            // only when the step subfolder exists and holds at least one file, so an empty folder
            // counts as missing.
            string path = Config.GetProdMxPath(prodid);
            string stepPath = path + "/step/";
            return new CheckModelResult 
            {
                ExistFeature = File.Exists(path + "/mx.mdprt") ? 1 : 0,
                ExistStep = !Directory.Exists(stepPath) || Directory.GetFiles(stepPath).Length == 0 ? 0 : 1
            };
        }

        /// <summary>
        /// 获取购买配置参数
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        public FilterBuyParams FilterBuyParams(ConfigEntity config,bool forBuild=false)
        {
            // With no selection carrying a value there is nothing to narrow, so the unfiltered
            // GetBuyParams result is returned instead.
            if (config.SelConfigs == null || config.SelConfigs.Count == 0 || !config.SelConfigs.Exists(x => !string.IsNullOrEmpty(x.Value)))
            {
                return GetBuyParams();
            }

            // Both sets share itemQueue. When the manual set reaches an id already resolved from
            // the price set, the existing item is returned as is, so the price-set item wins.
            List<ItemValue> itemQueue = new List<ItemValue>();
            DataSet ds_price = dal.GetParams();
            if (ds_price != null && ds_price.Tables[0].Rows.Count > 0)
            {
                // Each dependency map is filled right before its set is resolved, because
                // GetRelyList reads the map during GetItem.
                InitPriceRely(ds_price);
                GetItem(config, ds_price, itemQueue,forBuild);
            }
            DataSet ds_manual = dal.ChangeToManualDB().GetParams();
            if (ds_manual != null)
            {
                InitManualRely(ds_manual);
                // Before the manual set is resolved, selections that no longer fit the value of
                // item config.ParamID are cleared, so stale choices do not filter their
                // dependents.
                FormatInputKeys(config, ds_manual.Tables[0].Select("IsBuy=1"), config.ParamID, config.SelConfigs.FirstOrDefault(x => x.ID == config.ParamID)?.Value ?? "");
                GetItem(config, ds_manual, itemQueue, forBuild);
            }

            // Grid values are filled again against the finished queue, which picks up items
            // resolved after the grid item itself.
            foreach (var item in itemQueue.Where(x => !string.IsNullOrEmpty(x.Value) && x.Value.Contains("<grid")))
            {
                item.Value = FormatGridValue(item.Value, itemQueue);
            }
            foreach (var item in itemQueue.Where(x => x.Values.Count > 0 && (x.Type == ItemType.Edit || x.Type == ItemType.Hidden)))
            {
                //这里要清除Values是为了解决缺省值被当做实际选择值显示的问题
                item.Values.Clear();
            }

            // The selection is complete when no buy item is left empty while still needing a
            // choice, meaning an Edit item or one with more than one choice. The Edit and Hidden
            // lists were just cleared, so a Hidden buy item with several choices no longer blocks
            // completion.
            bool success = !itemQueue.Exists(x =>x.IsLectotype&& string.IsNullOrEmpty(x.Value) && 
                (x.Type == ItemType.Edit || x.Values.Count > 1));
            itemQueue.ForEach(x =>
            {
                if (x.Value.Contains(EmptyStr))
                {
                    x.Value = x.Value.Replace(EmptyStr, "");
                }
            });
            if (!success)
            {
                // An incomplete result lists the public buy items plus any public item that
                // already holds a concrete value with no placeholder left; IsSelected keeps its
                // default and no SkuName is set.
                return new FilterBuyParams
                {
                    LectotypeParams = itemQueue.Where(x => x.IsPublic && (x.IsLectotype || (!string.IsNullOrEmpty(x.Value) && !x.Value.Contains("<grid")))).
                                                OrderBy(x => !x.IsLectotype).ThenBy(x => x.ID)
                };
            }
            // A complete result reports item 1003's value as SkuName and lists every public item
            // except 1003.
            return new FilterBuyParams
            {
                IsSelected = true,
                SkuName = itemQueue.FirstOrDefault(x => x.ID == 1003)?.Value ?? "",
                LectotypeParams = itemQueue.Where(x => x.IsPublic && x.ID != 1003).
                                                OrderBy(x => !x.IsLectotype).ThenBy(x => x.ID)
            };
        }

        /// <summary>
        /// Resolves every row of one set in table order; a row already in the queue, including one
        /// pulled in earlier as a dependency, is returned from the memo check in the row overload.
        /// </summary>
        private void GetItem(ConfigEntity config,DataSet ds_cfg,List<ItemValue> itemQueue,bool forBuild)
        {
            foreach (DataRow row in ds_cfg.Tables[0].Rows)
            {
                GetItem(row, ds_cfg, config.SelConfigs,itemQueue, null,forBuild);
            }
        }


        /// <summary>
        /// Pushes a value of item itemId down to the buy items that depend on it and clears
        /// selections the data no longer allows. itemId's ValueList names the column matched
        /// against values, and that column is looked up in each dependent row's own table. For a
        /// dependent with a selection, its field's distinct values in the matching rows decide the
        /// outcome. One value that differs clears the selection and recurses with that value.
        /// Several values that exclude the selection clear it and recurse with all of them. No
        /// values leave the selection alone.
        /// </summary>
        private void FormatInputKeys(ConfigEntity config, DataRow[] buyRows, int itemId,params string[] values)
        {
            // Only the first buy row of itemId is used; without one, or with an empty ValueList,
            // there is no column to match and nothing changes.
            var valueListArr = buyRows.Where(x => int.Parse(x["ItemID"].ToString()) == itemId).Select(x => x["ValueList"].ToString()); 
            if (!valueListArr.Any()) return;
            string valueList = valueListArr.First().Trim(new char[] { '{', '}', '[', ']' });
            if (valueList.Equals("")) return;
            foreach (var row in buyRows)
            {
                var id = int.Parse(row["ItemID"].ToString());
                var key=config.SelConfigs.FirstOrDefault(x=>x.ID==id);
                if(key==null || string.IsNullOrEmpty(key.Value)){
                    continue;
                }

                var table = row["AltDataSource"].ToString();
                if (string.IsNullOrEmpty(table))
                {
                    continue;
                }
                var rely = GetRelyList(table, id, true);
                if (!rely.Contains(itemId))
                {
                    continue;
                }
                if (GetItemInitType(row["ItemType"].ToString()) == ItemType.Edit)
                {
                    continue;
                }
                string field = row["ValueList"].ToString().Trim(new char[] { '{', '}', '[', ']' });
                DataSet ds_data = GetDataSource(table);
                IEnumerable<string> distinctValues;
                if(values.Length==1){
                    // Filter literals pass through EscapeFilterValue; one value is compared with
                    // =, several with an IN list.
                    distinctValues = ds_data.Tables[0].Select(string.Format("[{0}]='{1}'", valueList, EscapeFilterValue(values[0]))).Select(x => x[field].ToString())
                                            .Distinct().Where(x => !string.IsNullOrEmpty(x));
                }
                else{
                    distinctValues = ds_data.Tables[0].Select(string.Format("[{0}] in ('{1}')", valueList, string.Join("','",values.Select(v => EscapeFilterValue(v))))).Select(x => x[field].ToString())
                                            .Distinct().Where(x => !string.IsNullOrEmpty(x));
                }
                int count = distinctValues.Count();
                // Example: item 10 is selected as "A", and rows with "A" in item 10's column hold
                // only "y" in item 12's field. Item 12's selection "z" is then cleared, and the
                // items depending on 12 are checked against "y".
                if (count == 1)
                {
                    string caseValue = distinctValues.First();
                    if (caseValue != key.Value)
                    {
                        // Each recursion clears one selection, and a cleared selection is skipped
                        // by the empty-value check above, so the recursion ends even when
                        // dependencies form a cycle.
                        key.Value = "";
                        FormatInputKeys(config, buyRows, id, caseValue);
                    }
                }
                else if (count > 1)
                {
                    if (!distinctValues.Contains(key.Value))
                    {
                        key.Value = "";
                        FormatInputKeys(config, buyRows, id, distinctValues.ToArray());
                    }
                }
            }
        }

        /// <summary>
        /// Resolves an item by id from the given set. At least one row with that ItemID must exist,
        /// because an empty match makes itemRows[0] throw; only the first row is used.
        /// </summary>
        private ItemValue GetItem(int itemId, DataSet ds_cfg, List<ConfigEntityKey> inputKeys, List<ItemValue> itemQueue, List<int> ignoreQueue,bool forBuild)
        {
            DataRow[] itemRows = ds_cfg.Tables[0].Select("ItemID="+itemId);
            DataRow row = itemRows[0];
            return GetItem(row,ds_cfg,inputKeys,itemQueue,ignoreQueue,forBuild);
        }

        /// <summary>
        /// 初始化选项的下拉选项信息
        /// </summary>
        /// <param name="row"></param>
        /// <param name="ds_cfg"></param>
        /// <param name="inputKeys"></param>
        /// <param name="itemQueue"></param>
        /// <returns></returns>
        private ItemValue GetItem(DataRow row, DataSet ds_cfg, List<ConfigEntityKey> inputKeys, List<ItemValue> itemQueue, List<int> ignoreQueue, bool forBuild)
        {
            // Resolves one row against the current selections. The queue doubles as a memo: an id
            // already present is returned as it stands, even while it is still being built higher
            // up in the recursion, and this stops dependency cycles from recursing forever.
            int itemId = int.Parse(row["ItemID"].ToString());
            ItemValue item=itemQueue.FirstOrDefault(x=>x.ID==itemId);
            if (item!=null)
            {
                return item;
            }
            string table = row["AltDataSource"].ToString();
            if (string.IsNullOrEmpty(table))
            {
                // Without a data source, the row's own value list decides the value. The user's
                // selection fills it only when that list gives no value, so a fixed single value
                // overrides input.
                itemQueue.Add(item = GetItem(row));
                if (string.IsNullOrEmpty(item.Value))
                {
                    item.Value = inputKeys?.FirstOrDefault(x => x.ID == itemId)?.Value ?? "";
                }
                return item;
            }

            string isPublic = row["IsPublic"].ToString();
            string field = row["ValueList"].ToString().Trim(new char[] { '{', '}', '[', ']' });
            // The item joins the queue before its type and choices are worked out, so lookups that
            // come back to this id during GetItemType or FilterDataRow get this partial item
            // instead of recursing.
            itemQueue.Add(item = new ItemValue());
            item.ID = itemId;
            item.Name = row["ItemName"].ToString();
            // The user's selection is taken first; later steps may replace it with a grid result
            // or check it against a range.
            item.Value = inputKeys?.FirstOrDefault(x => x.ID == itemId)?.Value ?? "";
            item.Type = GetItemType(row["ItemType"].ToString(), ds_cfg, inputKeys, itemQueue, ignoreQueue,forBuild);
            item.Table = table;
            item.Field = field;
            item.IsLectotype=row["IsBuy"].ToString()=="1";
            item.IsPublic = isPublic == "0" || (IsInsideUser && isPublic == "1") || (!IsInsideUser && isPublic == "2");

            if (!string.IsNullOrEmpty(field))
            {
                // A field holding <gridN> placeholders is an expression over other items; its
                // substituted text becomes the value, and any placeholder that cannot be filled
                // stays in it.
                if (field.Contains("<grid"))
                {
                    item.Value = FormatGridValue(field, ds_cfg, inputKeys, itemQueue, ignoreQueue,forBuild);
                }
                else
                {
                    // The choices are the distinct non-empty values of the item's field in the
                    // rows left after filtering by its dependencies.
                    var filters = FilterDataRow(row, table, itemId, ds_cfg, inputKeys, itemQueue, ignoreQueue, forBuild,item);

                    item.Values.AddRange(filters.Select(x => x[item.Field].ToString()).Distinct().Where(x => !string.IsNullOrEmpty(x)));

                    if (item.Type == ItemType.Edit)
                    {
                        if (item.Values.Count == 1)
                        {
                            var range = item.Values[0];
                            var intRange = GetItemIntRange(range, ds_cfg, inputKeys, itemQueue, ignoreQueue,forBuild);
                            // A range whose bound still waits for another item gives no hint and
                            // no check yet.
                            if (intRange != null && string.IsNullOrEmpty(item.Value))
                            {
                                if (intRange[2] == 100)
                                {
                                    item.Hint = (intRange[0] / 100f).ToString("0.##") + "-" + (intRange[1] / 100f).ToString("0.##");
                                }
                                else
                                {
                                    item.Hint = (intRange[0] / 100f).ToString("0.##") + "-" + (intRange[1] / 100f).ToString("0.##") + "#" + (intRange[2] / 100f).ToString("0.##");
                                }
                            }
                            else if (intRange != null)
                            {
                                float value;
                                // The entered number is scaled to hundredths and rounded like the
                                // range, then must lie within the bounds and be a whole number of
                                // steps above the minimum. Example: "1~10:0.5" is [100, 1000, 50].
                                // Input 2.5 gives 250, and (250-100)%50 is 0, so it passes. Input
                                // 2.3 gives 230, which leaves 30 and throws. Text that does not
                                // parse also throws.
                                if (!float.TryParse(item.Value, out value) || 
                                    (value = (int)((value * 100) + 0.5f)) < intRange[0] || value > intRange[1] || 
                                    (value-intRange[0])%intRange[2]!=0)
                                {
                                    if (intRange[2] == 100)
                                    {
                                        throw new Exception("请输入" + (intRange[0] / 100f).ToString("0.##") + "-" + (intRange[1] / 100f).ToString("0.##") + "内的值！");
                                    }
                                    else
                                    {
                                        throw new Exception("请输入" + (intRange[0] / 100f).ToString("0.##") + "-" + (intRange[1] / 100f).ToString("0.##") + "内" + (intRange[2] / 100f).ToString("0.##") + "的倍数的值！");
                                    }
                                }
                            }
                        }
                    }
                    else if (string.IsNullOrEmpty(item.Value) && item.Values.Count == 1 && (!item.IsLectotype || forBuild))
                    {
                        // A single remaining choice is filled in for non-buy items, and for buy
                        // items only when building; outside a build a buy item stays empty and
                        // keeps its one choice in Values.
                        item.Value = item.Values[0];
                    }
                }
            }

            return item;
        }

        /// <summary>
        /// 选取符合规则的数据行
        /// </summary>
        /// <param name="row"></param>
        /// <param name="table"></param>
        /// <param name="itemId"></param>
        /// <param name="ds_cfg"></param>
        /// <param name="inputKeys"></param>
        /// <param name="itemQueue"></param>
        /// <param name="ignoreQueue"></param>
        /// <param name="forBuild"></param>
        /// <param name="dpItem"></param>
        /// <returns></returns>
        private IEnumerable<DataRow> FilterDataRow(DataRow row,string table,int itemId, DataSet ds_cfg,
                    List<ConfigEntityKey> inputKeys, List<ItemValue> itemQueue, List<int> ignoreQueue, bool forBuild,ItemValue dpItem)
        {
            // Selects the data-table rows allowed by the item's dependencies, resolving each
            // dependency first through GetItem. Text dependencies become a DataTable filter
            // expression. Edit dependencies that hold a value are checked afterwards, row by row,
            // against the range stored in their column.
            StringBuilder sb = new StringBuilder();
            DataSet dataSet=GetDataSource(table);
            List<ItemValue> numberRange=new List<ItemValue>();
            // ignoreQueue is shared down the recursion. An item without a value is added to it, so
            // dependents resolved inside this call do not narrow by its partial choice list.
            if (ignoreQueue == null)
            {
                ignoreQueue = new List<int>();
            }
            if (string.IsNullOrEmpty(dpItem?.Value) &&!ignoreQueue.Contains(itemId))
            {
                ignoreQueue.Add(itemId);
            }
            List<int> relyIDs = GetRelyList(table, itemId, row["IsBuy"].ToString() == "1");
            foreach (int rely in relyIDs)
            {
                ItemValue depend = GetItem(rely, ds_cfg, inputKeys, itemQueue, ignoreQueue,forBuild);
                // For each dependency, a value containing commas becomes an IN list (quotes are
                // escaped before the commas are split) and a single value becomes an equality. A
                // dependency with no value narrows by its choice list, unless that list already
                // spans the whole table or the dependency is in ignoreQueue.
                if (depend.Type == ItemType.Edit && !string.IsNullOrEmpty(depend.Value))
                {
                    numberRange.Add(depend);
                    continue;
                }
                if (!string.IsNullOrEmpty(depend.Value))
                {
                    if (depend.Value.Contains(","))
                    {
                        sb.Append(string.Format("[{0}] in ('{1}') and ", depend.Field, EscapeFilterValue(depend.Value).Replace(",","','")));
                    }
                    else
                    {
                        sb.Append(string.Format("[{0}]='{1}' and ", depend.Field, EscapeFilterValue(depend.Value)));
                    }
                }
                else if(!depend.IsWholeValue && !ignoreQueue.Contains(rely))
                {
                    if (depend.Values.Count>1)
                    {
                        sb.Append(string.Format("[{0}] in ('{1}') and ", depend.Field, string.Join("','", depend.Values.Select(v => EscapeFilterValue(v)))));
                    }
                    else if(depend.Values.Count==1)
                    {
                        sb.Append(string.Format("[{0}]='{1}' and ", depend.Field, EscapeFilterValue(depend.Values[0])));
                    }
                }
            }
            // Each clause ends in " and ", five characters, which are cut from the last clause; an
            // empty string selects every row. Example: A=x plus B in (y,z) gives "[A]='x' and [B]
            // in ('y','z')".
            var rows = dataSet.Tables[0].Select(sb.Length > 0 ? sb.ToString(0, sb.Length - 5) : "");
            if (numberRange.Count > 0)
            {
                List<DataRow> rowList = rows.ToList();
                // Rows are walked from the end so RemoveAt does not shift rows not yet visited. A
                // row is removed when any Edit dependency's number falls outside the range in its
                // column or off its step; a range that still waits on other items is skipped.
                for (int i = rowList.Count - 1; i >= 0; i--)
                {
                    foreach (ItemValue depend in numberRange)
                    {
                        var value = rowList[i][depend.Field].ToString();
                        int[] range = GetItemIntRange(value, ds_cfg, inputKeys, itemQueue, ignoreQueue,forBuild);
                        if (range == null) continue;
                        int formatValue = (int)((float.Parse(depend.Value) * 100) + 0.5f);
                        if (formatValue < range[0] || formatValue > range[1] || (formatValue - range[0]) % range[2] != 0)
                        {
                            rowList.RemoveAt(i);
                            break;
                        }
                    }
                }
                // With numeric input every row can be ruled out, and that case is raised as an
                // exception instead of returning an empty result.
                if (rowList.Count == 0)
                {
                    throw new Exception("您输入的参数型号不存在，请核对后重试！");
                }
                return rowList;
            }
            else
            {
                // No dependency narrowed the rows, so the item's choices span the whole table;
                // IsWholeValue then keeps those choices from narrowing other items later.
                if (sb.Length == 0 && dpItem!=null)
                {
                    dpItem.IsWholeValue=true;
                }
                return rows;
            }
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a quoted DataTable filter literal,
        /// e.g. a'b becomes a''b; null becomes an empty literal.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// 构建特征库mx特征模型
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        public DimensionValue BuildFeatureModel(ConfigEntity config)
        {
            // Resolves the selection with forBuild set, so a buy item with a single remaining
            // choice gets that value. SourceFileName comes from item 1005's value, and the size
            // and property entries are built from the rows GetParams returns at this point.
            FilterBuyParams fBuy = FilterBuyParams(config,true);
            DimensionValue result = new DimensionValue();
            result.SkuName = fBuy.SkuName;
            result.SourceFileName = fBuy.LectotypeParams.FirstOrDefault(x => x.ID == 1005)?.Value ?? "";
            DataSet ds = dal.GetParams();
            FormatSizeParams(result, ds, fBuy.LectotypeParams);
            FormatPropertyParams(result, ds, fBuy.LectotypeParams);
            return result;
        }

        /// <summary>
        /// 构建步路特征库mx特征模型
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        public DimensionValue BuildStepModel(ConfigEntity config)
        {
            // Works like BuildFeatureModel but adds only property entries; the SKU name fills both
            // SkuName and StepFileName.
            FilterBuyParams fBuy = FilterBuyParams(config,true);
            DimensionValue result = new DimensionValue();
            result.SkuName=result.StepFileName = fBuy.SkuName;
            DataSet ds = dal.GetParams();
            FormatPropertyParams(result, ds, fBuy.LectotypeParams);
            return result;
        }

        /// <summary>
        /// 格式化三维参数
        /// </summary>
        /// <param name="dim"></param>
        /// <param name="ds_cfg"></param>
        /// <param name="items"></param>
        private void FormatSizeParams(DimensionValue dim, DataSet ds_cfg, IEnumerable<ItemValue> items)
        {
            // Every row with a non-empty Dimension yields entries. ConfigSel and ConfigName rows,
            // matched without regard to case, give one entry named by AltDataFile that holds the
            // matching item's value, or null when no item matches. All other rows go through
            // InsertDimensionValue.
            var sizeDims = ds_cfg.Tables[0].Select("len(Dimension)>0");
            for (int i = 0; i < sizeDims.Length; i++)
            {
                var row = sizeDims[i];
                string name = row["Dimension"].ToString();
                if (string.Compare(name, "ConfigSel", true) == 0 || string.Compare(name, "ConfigName", true) == 0)
                {
                    var m_item = items.FirstOrDefault(x => x.ID == int.Parse(row["ItemID"].ToString()));
                    dim.Params.Add(new DimensionParamValue
                    {
                        Name = row["AltDataFile"].ToString(),
                        Type = (string.Compare(name, "ConfigName", true) == 0 ? DimensionParamType.ConfigName : DimensionParamType.ConfigSel),
                        Value = m_item?.Value
                    });
                }
                else
                {
                    InsertDimensionValue(dim, row, items, ds_cfg);
                }
            }
        }

        /// <summary>
        /// 格式化属性参数
        /// </summary>
        /// <param name="dim"></param>
        /// <param name="ds_cfg"></param>
        /// <param name="items"></param>
        private void FormatPropertyParams(DimensionValue dim, DataSet ds_cfg, IEnumerable<ItemValue> items)
        {
            // Rows with ItemID 900 to 999 become properties named by ItemName; a row with no
            // matching item gets an empty value.
            var proDims = ds_cfg.Tables[0].Select("ItemID>=900 and ItemID<1000");
            for (int i = 0; i < proDims.Length; i++)
            {
                var row = proDims[i];
                var m_item = items.FirstOrDefault(x => x.ID == int.Parse(row["ItemID"].ToString()));
                dim.Properties.Add(new PropertyParamValue
                {
                    Name = row["ItemName"].ToString(),
                    Value = m_item == null ? "" : m_item.Value
                });
            }
        }

        /// <summary>
        /// 插入关键尺寸和寸加属性值
        /// </summary>
        /// <param name="dim"></param>
        /// <param name="originRow"></param>
        /// <param name="items"></param>
        /// <param name="ds_cfg"></param>
        private void InsertDimensionValue(DimensionValue dim, DataRow originRow, IEnumerable<ItemValue> items, DataSet ds_cfg)
        {
            // Adds either one dimension value or a set of feature switches for a row. With neither
            // OnFeature nor OffFeature, the item's value is added under Dimension, with "@" and
            // AltDataFile appended when AltDataFile is set, e.g. "L@part1". With features and a
            // data source, the lists come from the first data row matching the selected buy items;
            // without a data source, the row's own lists are used. Lists are split on both comma
            // kinds with empty entries dropped, and each name gets the same suffix.
            int itemId = int.Parse(originRow["ItemID"].ToString());
            string table = originRow["AltDataSource"].ToString();
            string onFeature = originRow["OnFeature"].ToString().Trim(new char[] { '[', ']' });
            string offFeature = originRow["OffFeature"].ToString().Trim(new char[] { '[', ']' });
            if (onFeature == "" && offFeature == "")
            {
                var itemValue = items.FirstOrDefault(x => x.ID == itemId);
                dim.Params.Add(new DimensionParamValue
                {
                    Name = originRow["Dimension"] + (string.IsNullOrEmpty(originRow["AltDataFile"].ToString()) ? "" : "@" + originRow["AltDataFile"]),
                    Value = itemValue?.Value ?? "",
                    Type = DimensionParamType.Dimension
                });
            }
            else if (!string.IsNullOrEmpty(table))
            {
                // The buy items are copied into a new list that serves as the resolution queue, so
                // items resolved here without input keys are not added to items. FilterDataRow may
                // throw when numeric input rules out every row, and when no row matches nothing is
                // added.
                DataRow dr = FilterDataRow(originRow, table, itemId, ds_cfg, null, 
                    items.Where(x => x.IsLectotype).ToList(), null,false,null).FirstOrDefault();
                if (dr != null)
                {
                    string mOnFeature = dr["OnFeature"].ToString();
                    string[] mOnFeatureArr = mOnFeature.Split(new char[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var s in mOnFeatureArr)
                    {
                        dim.Params.Add(new DimensionParamValue
                        {
                            Type = DimensionParamType.OnFeature,
                            Name = s + (string.IsNullOrEmpty(originRow["AltDataFile"].ToString()) ? "" : "@" + originRow["AltDataFile"])
                        });
                    }
                    string mOffFeature = dr["OffFeature"].ToString();
                    string[] mOffFeatureArr = mOffFeature.Split(new char[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var s in mOffFeatureArr)
                    {
                        dim.Params.Add(new DimensionParamValue
                        {
                            Type = DimensionParamType.OffFeature,
                            Name = s + (string.IsNullOrEmpty(originRow["AltDataFile"].ToString()) ? "" : "@" + originRow["AltDataFile"])
                        });
                    }
                }
            }
            else
            {
                string[] onFeatureArr = onFeature.Split(new char[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var s in onFeatureArr)
                {
                    dim.Params.Add(new DimensionParamValue
                    {
                        Type = DimensionParamType.OnFeature,
                        Name = s + (string.IsNullOrEmpty(originRow["AltDataFile"].ToString()) ? "" : "@" + originRow["AltDataFile"])
                    });
                }
                string[] offFeatureArr = offFeature.Split(new char[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var s in offFeatureArr)
                {
                    dim.Params.Add(new DimensionParamValue
                    {
                        Type = DimensionParamType.OffFeature,
                        Name = s + (string.IsNullOrEmpty(originRow["AltDataFile"].ToString()) ? "" : "@" + originRow["AltDataFile"])
                    });
                }
            }
        }

        /// <summary>
        /// 格式化初始化选项框的类型
        /// </summary>
        /// <param name="itemType"></param>
        /// <returns></returns>
        private ItemType GetItemInitType(string itemType)
        {
            // Used where no selection exists yet, so conditional types are not evaluated here;
            // matching ignores case.
            switch (itemType.ToLower())
            {
                case "disabled": return ItemType.Disabled;
                case "edit": return ItemType.Edit;
                case "hidden":
                case "": return ItemType.Hidden;
                case "combo": return ItemType.Combo;
                default:
                    {//处理{画面}|条件一:只读|{画面}text:编辑|{画面}=0:只读|{画面}=1:只读
                        // The display type is the last "|" part; conditions are ignored at
                        // start-up. Example: "{a}|x:y|combo" gives Combo; a part that does not
                        // split further, such as a last "x:y", gives Hidden.
                        string[] typeArr = itemType.Trim(new char[] { '{', '}' }).Split(new char[] { '|' });
                        return typeArr.Length > 1 ? GetItemInitType(typeArr[typeArr.Length-1]) : ItemType.Hidden;
                    }
            }
        }

        /// <summary>
        /// 格式化选项框的类型
        /// </summary>
        /// <param name="itemType"></param>
        /// <returns></returns>
        private ItemType GetItemType(string itemType, DataSet ds_cfg, List<ConfigEntityKey> inputKeys, List<ItemValue> itemQueue, List<int> ignoreQueue, bool forBuild)
        {
            // Like GetItemInitType, but a conditional type is evaluated against the current
            // selections. The "|" parts are tried in order. A "cond:type" part gives its type once
            // cond, with placeholders filled, evaluates true through GetCalcBool, and a condition
            // with an unfilled placeholder is skipped. A part without ":" returns its own type at
            // once, so later parts are never reached. Example: "<grid5>=1:edit|combo" gives Edit
            // when the condition with item 5's value holds, and Combo otherwise. Text without "|",
            // or with no matching part, gives Hidden.
            switch (itemType.ToLower())
            {
                case "disabled": return ItemType.Disabled;
                case "edit": return ItemType.Edit;
                case "hidden":
                case "": return ItemType.Hidden;
                case "combo": return ItemType.Combo;
                default:
                    {//处理{画面}|条件一:只读|{画面}text:编辑|{画面}=0:只读|{画面}=1:只读
                        if (!itemType.Contains("|"))
                        {
                            break;
                        }
                        string[] typeArr = itemType.Split(new char[] { '|' });
                        for (int i = 0; i < typeArr.Length; i++)
                        {
                            string typeKV = typeArr[i];
                            string[] kv = typeKV.Split(new char[] { ':' });
                            if (kv.Length == 1)
                            {
                                return GetItemType(kv[0], ds_cfg, inputKeys, itemQueue, ignoreQueue,forBuild);
                            }
                            var k = kv[0];
                            var v = kv[1];
                            k = FormatGridValue(k, ds_cfg, inputKeys, itemQueue, ignoreQueue,forBuild);
                            if (k.Contains("<grid"))
                            {
                                continue;
                            }
                            if (dal.GetCalcBool(FormatLogic(k)))
                            {
                                return GetItemInitType(v);
                            }
                        }
                        break;
                    }
            }
            return ItemType.Hidden;
        }

        /// <summary>
        /// 获取数值范围的值
        /// </summary>
        /// <param name="rangeValue"></param>
        /// <returns></returns>
        private int[] GetItemIntRange(string rangeValue, DataSet ds_cfg, List<ConfigEntityKey> inputKeys, List<ItemValue> itemQueue, List<int> ignoreQueue,bool forBuild)
        {
            // Parses "min~max:step" into hundredths, rounding half up by adding 0.5 before
            // truncation. The separators are ~, -, : and the full-width colon, and braces and
            // brackets are trimmed first. An empty min means 0, an empty max means Int32.MaxValue,
            // and a missing or non-numeric step means 100. Examples: "~5" gives [0, 500, 100], and
            // "2:8:0.25" gives [200, 800, 25]. With fewer than two parts, min and max stay 0.
            int[] result = new int[3];
            float n;
            string[] values = rangeValue.Trim(new char[]{'{','}','[',']'}).Split(new char[] {'~','-',':','：'});
            if (values.Length >= 2)
            {
                if (string.IsNullOrEmpty(values[0]))
                {
                    result[0] = 0;
                }
                else if (float.TryParse(values[0], out n))
                {
                    result[0] = (int)((n * 100) + 0.5f);
                }
                else if (values[0].Contains("<grid"))
                {
                    var value = GetItemIntValue(values[0], ds_cfg, inputKeys, itemQueue, ignoreQueue,forBuild);
                    // A bound that still holds an unresolved <gridN> gives null for the whole
                    // range; callers then skip the range.
                    if (!value.HasValue) return null;
                    result[0] =value.Value;
                }
                else
                {
                    // Any other text is evaluated as an expression by the repository, and an
                    // evaluation error there propagates to the caller.
                    result[0] =(int)((dal.GetCalcFloat(values[0])*100) + 0.5f);
                }
                if (string.IsNullOrEmpty(values[1]))
                {
                    result[1] = Int32.MaxValue;
                }
                else if (float.TryParse(values[1], out n))
                {
                    result[1] = (int)((n * 100) + 0.5f);
                }
                else if (values[1].Contains("<grid"))
                {
                    var value=GetItemIntValue(values[1], ds_cfg, inputKeys, itemQueue, ignoreQueue,forBuild);
                    if (!value.HasValue) return null;
                    result[1]=value.Value;
                }
                else
                {
                    result[1] =(int)((dal.GetCalcFloat(values[1])*100) + 0.5f);
                }
            }
            if (values.Length >= 3 && float.TryParse(values[2], out n))
            {
                result[2] = (int)((n * 100) + 0.5f);
            }
            else
            {
                result[2] = 100;
            }
            return result;
        }

        /// <summary>
        /// 获取整型的值
        /// </summary>
        /// <param name="value"></param>
        /// <param name="ds_cfg"></param>
        /// <param name="inputKeys"></param>
        /// <param name="itemQueue"></param>
        /// <param name="ignoreQueue"></param>
        /// <returns></returns>
        private int? GetItemIntValue(string value, DataSet ds_cfg, List<ConfigEntityKey> inputKeys, List<ItemValue> itemQueue, List<int> ignoreQueue, bool forBuild)
        {
            // Fills placeholders, then evaluates the expression and scales it to hundredths; a
            // placeholder left unfilled or any evaluation error gives null, which GetItemIntRange
            // turns into a null range.
            value = FormatGridValue(value, ds_cfg, inputKeys, itemQueue, ignoreQueue,forBuild);
            if (value.Contains("<grid"))
            {
                return null;
            }
            try
            {
                return (int)((dal.GetCalcFloat(value)*100) + 0.5f);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void InitManualRely(DataSet ds_cfg_manual)
        {
            // For each data-source row with RelationField text, registers the item ids that the
            // text refers to through <gridN> placeholders, keyed by table, item and buy flag.
            // Example: "{<grid3>,<grid7>}" registers 3 and 7.
            foreach (DataRow row in ds_cfg_manual.Tables[0].Rows)
            {
                string table = row["AltDataSource"].ToString();
                if (string.IsNullOrEmpty(table))
                {
                    continue;
                }
                string relyString = row["RelationField"].ToString().Trim(new char[] { '{', '}', '[', ']' });
                if (string.IsNullOrEmpty(relyString))
                {
                    continue;
                }
                int itemId = int.Parse(row["ItemID"].ToString());
                rely.AddRely(table, itemId, row["IsBuy"].ToString()=="1",GetGridIDList(relyString));
            }
        }

        private void InitPriceRely(DataSet ds_cfg_price)
        {
            // Groups buy-item ids by data-source table. Sorting by AltDataSource keeps each
            // table's rows together, so a new list starts whenever the name changes. tableName
            // starts as null, so the first row always opens a list, and rows without a data source
            // form a group under the empty name. The filter and sort stay set on the table's
            // DefaultView afterwards.
            var dataView = ds_cfg_price.Tables[0].DefaultView;
            dataView.RowFilter = "IsBuy=1";
            dataView.Sort = "AltDataSource";
            List<int> itemIDList = null;
            string tableName = null;
            foreach (DataRowView dataRowView in dataView)
            {
                var table = dataRowView["AltDataSource"].ToString();
                var itemId = int.Parse(dataRowView["ItemID"].ToString());
                if (tableName != table)
                {
                    relyPrice[tableName= table] = itemIDList = new List<int>();
                }
                itemIDList.Add(itemId);
            }
        }

        private List<int> GetRelyList(string table,int itemId,bool isLectotype)
        {
            // Ids below 2000 use the manual registry, split by buy flag. Other ids depend on every
            // other buy item reading the same price table; for example, items 2001, 2002 and 2003
            // on one table give 2001 the list [2002, 2003]. A table with no group gives an empty
            // list.
            if (itemId < 2000)
            {
                if (isLectotype)
                {
                    return rely.GetList(table, itemId);
                }
                return rely.GetListByNoBuy(table, itemId);
            }
            else if (relyPrice.ContainsKey(table))
            {
                return relyPrice[table].Where(x => x != itemId).ToList();
            }
            else
                return new List<int>(0);
        }

        /// <summary>
        /// 获取数据源的数据
        /// </summary>
        /// <param name="sourceTable"></param>
        /// <returns></returns>
        private DataSet GetDataSource(string sourceTable)
        {
            // Each table is loaded once per service and then reused. A table without a primary key
            // gets an integer MDTAutoID column, numbered 0, 1, 2 in row order and set as its key,
            // so every row has a key afterwards.
            if (ds_datas_dics.ContainsKey(sourceTable))
            {
                return ds_datas_dics[sourceTable];
            }
            DataSet ds_data = dal.GetDatas(sourceTable);
            if (ds_data.Tables[0].PrimaryKey.Length == 0)
            {
                DataColumn autoKey = new DataColumn("MDTAutoID", typeof(int)) { AutoIncrement = true };
                ds_data.Tables[0].Columns.Add(autoKey);
                for (int i = 0; i < ds_data.Tables[0].Rows.Count; i++)
                {
                    ds_data.Tables[0].Rows[i]["MDTAutoID"] = i;
                }
                ds_data.Tables[0].PrimaryKey = new DataColumn[] { autoKey };
            }
            ds_datas_dics[sourceTable] = ds_data;
            return ds_data;
        }

        /// <summary>
        /// 获取表达式中的集合
        /// </summary>
        /// <param name="gridString"></param>
        /// <returns></returns>
        int[] GetGridIDList(string gridString)
        {
            // Finds every <gridN> with one to four digits, in order and with repeats; longer digit
            // runs do not match. Substring(5, Length-6) drops "<grid" and ">": "<grid12>" has
            // length 8, so Substring(5, 2) gives "12".
            var matches=Regex.Matches(gridString, @"[<]grid\d{1,4}[>]");
            var ids = new int[matches.Count];
            int i = 0;
            foreach(Match m in matches){
                var source=m.Value;
                ids[i++]=int.Parse(source.Substring(5, source.Length - 6));
            }
            return ids;
        }

        /// <summary>
        /// 格式化表达式
        /// </summary>
        /// <param name="gridString"></param>
        /// <param name="inputKeys"></param>
        /// <param name="itemQueue"></param>
        /// <returns></returns>
        private string FormatGridValue(string gridString, DataSet ds_cfg,List<ConfigEntityKey> inputKeys, List<ItemValue> itemQueue, List<int> ignoreQueue,bool forBuild)
        {
            // Resolves each referenced item through GetItem, which may pull in further
            // dependencies and needs a row for that id in ds_cfg. A placeholder is replaced by the
            // item's value, or by its single choice when it is not an Edit item. Otherwise it
            // stays, and callers detect that by checking for "<grid". A repeated id gets the same
            // memoized item, and the first Replace already swaps every copy.
            var relys = GetGridIDList(gridString);
            foreach(int rely in relys)
            {
                ItemValue item = GetItem(rely, ds_cfg, inputKeys, itemQueue, ignoreQueue,forBuild);
                if (!string.IsNullOrEmpty(item.Value))
                {
                    gridString = gridString.Replace("<grid" + rely + ">", item.Value);
                }
                else if (item.Values.Count == 1 && item.Type!=ItemType.Edit)
                {
                    gridString = gridString.Replace("<grid" + rely + ">", item.Values[0]);
                }
            }
            return gridString;
        }

        /// <summary>
        /// 格式化表达式
        /// </summary>
        /// <param name="gridString"></param>
        /// <param name="items"></param>
        /// <returns></returns>
        private string FormatGridValue(string gridString,IEnumerable<ItemValue> items)
        {
            // Works only on items that are already resolved and never resolves new ones; ids
            // missing from items keep their placeholders. A leading "#" asks for a computed
            // result: once no placeholder remains, the text is evaluated by the repository and
            // formatted with at most two decimals. If any placeholder remains, the text is
            // returned without the "#".
            bool forLength=false;
            if (forLength = gridString.StartsWith("#"))
            {
                gridString = gridString.Substring(1);
            }
            var relys = GetGridIDList(gridString);
            for (int i = 0; i < relys.Length; i++)
            {
                int itemId = relys[i];

                var item = items.FirstOrDefault(x => x.ID == itemId);
                if (item == null)
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(item.Value))
                {
                    gridString = gridString.Replace("<grid" + itemId + ">", item.Value);
                }
                else if (item.Values.Count == 1 && item.Type != ItemType.Edit)
                {
                    gridString = gridString.Replace("<grid" + itemId + ">", item.Values[0]);
                }
            }
            if (forLength && !gridString.Contains("<grid"))
            {
                return dal.GetCalcFloat(gridString).ToString("0.##");
            }
            return gridString;
        }

        /// <summary>
        /// 格式化逻辑
        /// </summary>
        /// <param name="logic"></param>
        /// <returns></returns>
        private string FormatLogic(string logic)
        {
            // Prepares a comparison for GetCalcBool. Splitting on =, > and < with empty parts
            // dropped gives the operands, and fewer than two operands yield an empty string. When
            // the first two operands are numbers the text is kept as is; otherwise every run
            // between operators is quoted. For example, "abc=1" becomes "'abc'='1'", while "2>1"
            // stays unchanged.
            string[] kv = logic.Split(new char[] { '=','>','<'}, StringSplitOptions.RemoveEmptyEntries);
            if (kv.Length < 2)
            {
                return "";
            }
            var key = kv[0];
            var value = kv[1];
            float tempValue;
            if (float.TryParse(key, out tempValue) && float.TryParse(value, out tempValue))
            {
                return logic;
            }
            return Regex.Replace(logic, "[^=<>]+", m => "'" + m.Value + "'");
        }

        /// <summary>
        /// 根据工号行项目名称查找对行项目ID
        /// </summary>
        /// <param name="nameList"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetSkuItemName(IList<string> nameList)
        {
            // Reads item 1003's ValueList as a template and maps the name of each referenced item
            // to its id as text. Ids with no row are skipped, and a repeated placeholder or two
            // items with the same name make Dictionary.Add throw.
            Dictionary<string, string> result = new Dictionary<string, string>();
            var dt = dal.GetSkuCode();
            var codeValue = dt.Select("ItemID=1003").FirstOrDefault()?["ValueList"].ToString();
            if (string.IsNullOrEmpty(codeValue)) return result;
            var ids = GetGridIDList(codeValue);
            foreach (int id in ids)
            {
                var itemName = dt.Select(string.Format("ItemID={0}", id)).FirstOrDefault()?["ItemName"];
                if (itemName != null)
                {
                    result.Add(itemName.ToString(), id.ToString());
                }
            }
            return result;
        }

        public string GetSkuCode()
        {
            // Makes item 1003's template readable: each <gridN> becomes <ItemName> and braces are
            // removed, e.g. "{<grid3>-<grid4>}" with items A and B gives "<A>-<B>". An id with no
            // row gives "<>", and a missing template gives an empty string.
            var dt = dal.GetSkuCode();
            var codeValue = dt.Select("ItemID=1003").FirstOrDefault()?["ValueList"].ToString();
            if (string.IsNullOrEmpty(codeValue)) return string.Empty;
            var ids = GetGridIDList(codeValue);
            foreach (int id in ids)
            {
                var itemName = dt.Select(string.Format("ItemID={0}", id)).FirstOrDefault()?["ItemName"].ToString();
                codeValue = codeValue.Replace("<grid" + id + ">", "<" + itemName + ">");
            }
            codeValue = codeValue.Replace("{", "");
            codeValue = codeValue.Replace("}", "");
            return codeValue;
        }

        /// <summary>
        /// 导出订购参数和价格参数表数据
        /// </summary>
        /// <returns></returns>
        public DataSet GetCfgData()
        {
            // Returns the parameter rows read after ChangeToManualDB; HasTable and HasField below
            // check against the same set.
            return dal.ChangeToManualDB().GetParams();
        }

        public bool HasTable(string tableName)
        {
            return dal.ChangeToManualDB().HasTable(tableName);
        }

        public bool HasField(string tableName, string fieldName)
        {
            return dal.ChangeToManualDB().HasField(tableName, fieldName);
        }

        public ProdParams GetProdParams()
        {
            string text = "";
            // Manual stays an empty string when there is no pkg_json table.
            if (dal.HasTable("pkg_json")) 
            {
                text = dal.GetParamJson();
            }
            var prodParams = new ProdParams { Manual = text };
            bool lectotypeSuccess = false;
            var techInfos = GetBuyParamsInternal(ref lectotypeSuccess);
            FixedTable fixedT = new FixedTable();
            FixedTableRow values = new FixedTableRow();
            // Only visible items with ID below 1000 become columns. The single values row holds
            // each item's choices joined by commas, in column order, and an item with no choice
            // list contributes an empty string.
            foreach (ItemValue item in techInfos.Where(x => x.ID < 1000 && (x.Type != ItemType.Hidden)))
            {
                fixedT.Columns.Add(new FixedTableColumn
                {
                    ID = item.ID,
                    Name = item.Name,
                    Type = item.Type.ToString(),
                    IsBuy = item.IsLectotype ? 1 : 0,
                    IsPrice = item.IsPrice ? 1 : 0,
                    IsPublic = item.IsPublic ? 1 : 0
                });
                values.Value.Add(string.Join(",", item.Values));
            }
            fixedT.Values.Add(values);
            prodParams.Tables.Add(fixedT);
            return prodParams;
        }

        public void RaiseBatchBuildStepEvent(BatchBuildStepHandler BatchBuildStepEvent)
        {
            // Walks every combination of the manual set's buy items depth first. The handler is
            // called with a step model and false for each full combination, then once with null
            // and true after all of them. The dependency registry is filled first because the walk
            // resolves items through GetItem.
            DataSet ds_manual = dal.ChangeToManualDB().GetParams();
            InitManualRely(ds_manual);
            var itemQueue = new List<ItemValue>();
            foreach (DataRow row in ds_manual.Tables[0].Select("IsBuy=1"))
            {
                itemQueue.Add(GetItem(row));
            }
            BuildStepValue(itemQueue, 0, ds_manual, new ConfigEntity { ProdID = prodid, SelConfigs = new List<ConfigEntityKey>() }, BatchBuildStepEvent);
            BatchBuildStepEvent(null, true);
        }

        private void BuildStepValue(List<ItemValue> itemQueue,int index, 
            DataSet ds_cfg, ConfigEntity config,BatchBuildStepHandler BatchBuildStepEvent)
        {
            // Each level of the walk handles one buy item, in itemQueue order, and
            // config.SelConfigs holds the choices of all earlier levels. Past the last item, the
            // current selection is built into a step model.
            if (itemQueue.Count <= index)
            {
                BatchBuildStepEvent(BuildStepModel(config), false);
                return;
            }
            var item = itemQueue[index];
            // One key object is reused for every choice at this level, and the recursion reads it
            // through config, so its Value must be set before each deeper call.
            ConfigEntityKey key = new ConfigEntityKey { ID = item.ID };
            config.SelConfigs.Add(key);
            IEnumerable<string> values;
            // The first item has no earlier choices, so its raw value list is used as is; an Edit
            // item's raw list is empty, so its ranges are looked up like the later items'.
            if (index == 0 && item.Type != ItemType.Edit)
            {
                values = item.Values;
            }
            else
            {
                // Later items are resolved afresh with the current selections and a new queue, so
                // their choices reflect what earlier levels picked.
                values = GetItem(item.ID, ds_cfg, config.SelConfigs, new List<ItemValue>(), null, true).Values;
            }
            if (item.Type == ItemType.Edit)
            {
                List<string> valueList = new List<string>();
                foreach (string s in values)
                {
                    int[] ranges = GetItemIntRange(s, ds_cfg, config.SelConfigs, new List<ItemValue>(), null, true);
                    // Each range is sampled. With at most five values every step is tried;
                    // otherwise the stride is (count / 5) steps. Example: [100, 1000, 50] has 19
                    // values and a stride of 150, so it is tried at 1, 2.5, 4, 5.5, 7, 8.5 and 10.
                    // A value already tried for an earlier range is skipped.
                    var count = (ranges[1] - ranges[0]) / ranges[2]+1;
                    int cut = count <= 5 ? ranges[2] : (count / 5) * ranges[2];
                    for (long i = ranges[0]; i <= ranges[1]; i += cut)
                    {
                        var tempValue = (i / 100f).ToString("0.##");
                        if (!valueList.Contains(tempValue))
                        {
                            key.Value = tempValue;
                            BuildStepValue(itemQueue, index + 1, ds_cfg, config, BatchBuildStepEvent);
                            valueList.Add(tempValue);
                        }
                    }
                }
            }
            else
            {
                foreach (string s in values)
                {
                    key.Value = s;
                    BuildStepValue(itemQueue, index + 1, ds_cfg, config, BatchBuildStepEvent);
                }
            }
            //为了确保订购参数能被再次访问，删除对该订购参数的历史调用
            config.SelConfigs.Remove(key);
        }
    }
}
