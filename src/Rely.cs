/*
 * Records links between items, per table, and answers which items relate to a given item. AddRely
 * files each pair into one of two lists by its lectotype flag. GetList searches the lectotype list
 * in both directions, while GetListByNoBuy reads only the other list and only forward.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galrarix.Api
{
    internal class Rely
    {
        /// <summary>
        /// Pairs added with isLectotype true; this is the only list GetList reads.
        /// </summary>
        private List<RelyInfo> items = new List<RelyInfo>();
        /// <summary>
        /// Pairs added with isLectotype false; only GetListByNoBuy reads this list.
        /// </summary>
        private List<RelyInfo> normalItems = new List<RelyInfo>();

        /// <summary>
        /// 添加可选项的依赖数据
        /// </summary>
        /// <param name="table"></param>
        /// <param name="itemId">可选项的值</param>
        /// <param name="isLectotype"></param>
        /// <param name="relyItems">相依赖的可选项的值</param>
        public void AddRely(string table, int itemId, bool isLectotype, params int[] relyItems)
        {
            // Stores one RelyInfo per related id; an empty relyItems adds nothing, and duplicate
            // pairs are kept.
            foreach (var item in relyItems)
            {
                if (isLectotype)
                {
                    items.Add(new RelyInfo
                    {
                        Table = table,
                        ItemID = itemId,
                        RelyItemID = item
                    });
                }
                else
                {
                    normalItems.Add(new RelyInfo
                    {
                        Table = table,
                        ItemID = itemId,
                        RelyItemID = item
                    });
                }
            }
        }

        /// <summary>
        /// 获取需要选中的依赖列表
        /// </summary>
        /// <param name="table"></param>
        /// <param name="itemId"></param>
        /// <returns></returns>
        public List<int> GetList(string table, int itemId)
        {
            var list = new List<int>();
            GetList(table, itemId, list, itemId);
            return list;
        }

        /// <summary>
        /// Returns direct neighbours only; this helper does not recurse into their own links.
        /// </summary>
        private void GetList(string table, int itemId, List<int> list, int initItemId)
        {
            var relyIds = items.Where(x => x.Table == table && x.ItemID == itemId).Select(x => x.RelyItemID);
            // Union merges ids that point at itemId with ids that itemId points to, and drops
            // repeats; with pairs (1,2) and (3,1), item 1 gives 3 and 2.
            relyIds = items.Where(x => x.Table == table && x.RelyItemID == itemId).Select(x => x.ItemID).Union(relyIds);
            foreach (var item in relyIds)
            {
                // Skips the starting item, which a self-pair would return, and any id already in
                // the list.
                if (item != initItemId && !list.Contains(item))
                {
                    list.Add(item);
                }
            }
        }

        public List<int> GetListByNoBuy(string table, int itemId)
        {
            // Follows forward pairs only and keeps repeats, unlike GetList.
            var relyIds = normalItems.Where(x => x.Table == table && x.ItemID == itemId).Select(x => x.RelyItemID);
            return relyIds.ToList();
        }
    }
}
