/*
 * Exercises ConfigService against the sample package that Package.Layout writes under a fresh
 * temporary root, covering buy parameters, filtering of choices, feature and step models, SKU
 * codes, batch step generation and the repository's switch between the data and price databases.
 * Each test lays out its own package, sometimes with extra SQL that edits PKG_CFG or T1. It then
 * opens one service per call inside using. Filter is the usual entry point: it turns "id=value"
 * strings and a changed item id into a ConfigEntity, and the Item extension finds a result item by
 * its id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Galrarix.Api;
using Xunit;

namespace Galrarix.Api.Tests
{
    public class ConfigServiceTests
    {
        /// <summary>
        /// paramId becomes ConfigEntity.ParamID, the item the user just changed. isInsideUser
        /// decides which items show up: inside users get item 30 (IsPublic 1) and outside users get
        /// item 31 (IsPublic 2).
        /// </summary>
        static FilterBuyParams Filter(bool isInsideUser, int paramId, params string[] idValues)
        {
            using var service = new ConfigService(Package.ProdId, isInsideUser);
            return service.FilterBuyParams(Package.Choice(paramId, idValues));
        }

        /// <summary>
        /// Shorthand for an outside user with no changed item, so ParamID is 0.
        /// </summary>
        static FilterBuyParams Filter(params string[] idValues)
        {
            return Filter(false, 0, idValues);
        }

        [Fact]
        public void BuyParamsComeFromBothDatabases()
        {
            Package.Layout();
            // The mx/3 folder holding an mx.mdprt file and a step file is what makes GetBuyParams
            // report version 3 and set ExistFeature and ExistStep to 1.
            var mx = Config.GetProdPath(Package.ProdId) + "/mx/3/";
            Directory.CreateDirectory(mx + "step");
            File.WriteAllText(mx + "mx.mdprt", "");
            File.WriteAllText(mx + "step/a.stp", "");
            using var service = new ConfigService(Package.ProdId);
            var result = service.GetBuyParams();
            // Items 1, 2 and 3 come from data.db and item 2001 comes from the price database's
            // PRICE_OPT, so one result draws on both files.
            Assert.Equal(new[] { 1, 2, 3, 2001 }, result.LectotypeParams.Select(x => x.ID));
            Assert.Equal(new[] { "A", "B" }, result.Item(2001).Values);
            Assert.Equal(ItemType.Edit, result.Item(3).Type);
            Assert.False(result.IsSelected);
            Assert.Equal(3, result.Version);
            Assert.Equal(1, result.CheckModel.ExistFeature);
            Assert.Equal(1, result.CheckModel.ExistStep);
        }

        [Fact]
        public void CompleteBuyParamsAddTheOptionsEachUserMaySee()
        {
            // With item 3 no longer a buy item and only Size 10 rows left, just one complete
            // choice remains. GetBuyParams therefore returns already selected, with SkuName
            // "S1-10" built from the grid template put on item 1003.
            Package.Layout(withPrice: false, Package.Extra + "UPDATE PKG_CFG SET IsBuy=0 WHERE ItemID=3; DELETE FROM T1 WHERE Size<>'10';" +
                "UPDATE PKG_CFG SET ValueList='{<grid1>-<grid2>}' WHERE ItemID=1003;");
            using var outside = new ConfigService(Package.ProdId);
            var result = outside.GetBuyParams();
            Assert.True(result.IsSelected);
            Assert.Equal("S1-10", result.SkuName);
            Assert.Equal("S1", result.Item(1).Value);
            Assert.Equal(new[] { 1, 2, 3, 31 }, result.LectotypeParams.Select(x => x.ID));
            using var inside = new ConfigService(Package.ProdId, true);
            Assert.Equal(new[] { 1, 2, 3, 30 }, inside.GetBuyParams().LectotypeParams.Select(x => x.ID));
        }

        [Fact]
        public void ChoicesNarrowAlongRelationFieldAndPriceTable()
        {
            // Adds a Color column to PRICE_OPT and an item 2002 that reads from it. Grade and
            // Color then narrow each other: grade A pairs with Red and Blue, grade B only with
            // Red.
            Package.Layout(extraPrice: "ALTER TABLE PRICE_OPT ADD Color varchar; DELETE FROM PRICE_OPT; INSERT INTO PRICE_OPT VALUES ('A', 'Red'), ('A', 'Blue'), ('B', 'Red');" +
                "INSERT INTO PKG_CFG (ItemID, ItemName, ItemType, IsBuy, IsSize, AltDataSource, ValueList, IsPrice, IsPublic) VALUES (2002, 'Color', 'combo', 1, 1, 'PRICE_OPT', '{Color}', 1, 0);");
            // Choosing S2 and grade B leaves size 30 only, gives length the hint "200-600#100" and
            // leaves Red as the only color.
            var result = Filter("1=S2", "2001=B");
            Assert.False(result.IsSelected);
            Assert.Equal(new[] { "30" }, result.Item(2).Values);
            Assert.Equal("200-600#100", result.Item(3).Hint);
            Assert.Equal(new[] { "Red" }, result.Item(2002).Values);
            Assert.Equal(new[] { "A", "B" }, Filter("1=S1", "2002=Red").Item(2001).Values);
            Assert.Equal(new[] { "A" }, Filter("1=S1", "2002=Blue").Item(2001).Values);
            // A fresh layout where item 2002 has no AltDataSource, so its options are the fixed
            // list {Box,Bag}.
            Package.Layout(extraPrice: "INSERT INTO PKG_CFG (ItemID, ItemName, ItemType, IsBuy, IsSize, AltDataSource, ValueList, IsPrice, IsPublic) VALUES (2002, 'Pack', 'combo', 1, 0, '', '{Box,Bag}', 1, 0);");
            Assert.Equal(new[] { "Box", "Bag" }, Filter("1=S1").Item(2002).Values);
        }

        [Fact]
        public void EditValueMustLieOnItsRangeStep()
        {
            Package.Layout();
            // 120 is not a multiple of 50 inside 100-500, so FilterBuyParams throws, and the test
            // checks the exact message text.
            var ex = Assert.Throws<Exception>(() => Filter("1=S1", "2=10", "3=120"));
            Assert.Equal("请输入100-500内50的倍数的值！", ex.Message);
            // When the upper bound of Length depends on a grid placeholder, the hint stays empty
            // until size is known. Length 150 still fits both sizes of S1.
            Package.Layout(extraData: Package.Extra + "UPDATE T1 SET Length='[100~<grid2>00:50]';");
            Assert.Equal("", Filter("1=S1").Item(3).Hint);
            Assert.Equal(new[] { "10", "20" }, Filter("1=S1", "3=150").Item(2).Values);
        }

        [Fact]
        public void CompleteChoiceIsSelectedWithItsSkuNameAndPublicItems()
        {
            Package.Layout();
            var outside = Filter("1=S1", "2=10", "3=150", "2001=A");
            Assert.True(outside.IsSelected);
            Assert.Equal("S1-10-150", outside.SkuName);
            // Item 1003 is never returned. Item 31 appears only for the outside user and item 30
            // only for the inside user.
            Assert.Null(outside.Item(1003));
            Assert.NotNull(outside.Item(31));
            Assert.Null(outside.Item(30));
            var inside = Filter(true, 0, "1=S1", "2=10", "3=150", "2001=A");
            Assert.NotNull(inside.Item(30));
            Assert.Null(inside.Item(31));
        }

        [Fact]
        public void NoChoiceGivesTheBuyParams()
        {
            Package.Layout();
            // "1=" carries an empty value and counts as no choice, so the result is a plain
            // ProductParams.
            Assert.IsType<ProductParams>(Filter("1="));
        }

        [Fact]
        public void FeatureModelTakesDimensionsFeaturesAndProperties()
        {
            Package.Layout();
            using var service = new ConfigService(Package.ProdId);
            // Traced: item 12's {<grid1>} gives Part=S1, item 11's Cfg<grid2> gives Cfg10, length
            // 150 becomes Dimension L, and F1 and F2 are on and off. Item 901's {#<grid3>*2} gives
            // Double=300.
            var model = service.BuildFeatureModel(Package.Choice(0, "1=S1", "2=10", "3=150", "2001=A"));
            Assert.Equal("S1-10-150", model.SkuName);
            Assert.Equal("S1.prt", model.SourceFileName);
            Assert.Equal(new[] { "ConfigName Part=S1", "ConfigSel Default=Cfg10", "Dimension L=150", "OffFeature F2@body", "OnFeature F1@body" },
                model.Params.Select(x => x.Type + " " + x.Name + (x.Value == "" ? "" : "=" + x.Value)).Order());
            Assert.Equal("Double=300", string.Join(";", model.Properties.Select(x => x.Name + "=" + x.Value)));
        }

        [Fact]
        public void StepModelIsNamedAfterTheSku()
        {
            Package.Layout();
            using var service = new ConfigService(Package.ProdId);
            // The step file takes the SKU name S2-30-400, and its one property is 400*2 = 800.
            var model = service.BuildStepModel(Package.Choice(0, "1=S2", "2=30", "3=400", "2001=A"));
            Assert.Equal("S2-30-400", model.StepFileName);
            Assert.Equal("800", model.Properties.Single().Value);
        }

        [Fact]
        public void SkuCodeAndTablesOfTheDataDb()
        {
            Package.Layout(extraPrice: "CREATE TABLE PKG_JSON (json varchar); INSERT INTO PKG_JSON VALUES ('ref-7');");
            using (var service = new ConfigService(Package.ProdId, false, false))
            {
                // The SKU code is the item names as placeholders joined by dashes. GetSkuItemName
                // maps each of those names to its item id.
                Assert.Equal("<Series>-<Size>-<Length>", service.GetSkuCode());
            }
            using (var service = new ConfigService(Package.ProdId, false, false))
            {
                var names = service.GetSkuItemName(new List<string>());
                Assert.Equal("1,2,3", string.Join(",", names["Series"], names["Size"], names["Length"]));
            }
            using (var service = new ConfigService(Package.ProdId))
            {
                var prodParams = service.GetProdParams();
                Assert.Equal("ref-7", prodParams.Manual);
                Assert.Equal(new[] { "Series", "Size", "Length" }, prodParams.Tables[0].Columns.Select(x => x.Name));
                // Each column lists its options joined by commas. Length lists none because it is
                // a range.
                Assert.Equal(new[] { "S1,S2", "10,20,30", "" }, prodParams.Tables[0].Values[0].Value);
            }
            using (var service = new ConfigService(Package.ProdId))
            {
                // HasTable matches "t1" against T1, and PRICE_OPT, created by the price script, is
                // not found here.
                Assert.Equal(12, service.GetCfgData().Tables[0].Rows.Count);
                Assert.True(service.HasTable("t1"));
                Assert.False(service.HasTable("PRICE_OPT"));
                Assert.True(service.HasField("T1", "Series"));
                Assert.False(service.HasField("T1", "Grade"));
            }
        }

        [Fact]
        public void BatchOnAFreshServiceReportsOnlyValidCombinations()
        {
            Package.Layout(withPrice: false);
            var reported = new List<(DimensionValue Value, bool IsCompleted)>();
            using (var service = new ConfigService(Package.ProdId))
            {
                // The callback runs once for every generated combination with isCompleted false,
                // then one last time with true.
                service.RaiseBatchBuildStepEvent((value, isCompleted) => reported.Add((value, isCompleted)));
            }
            Assert.Equal(19, reported.Count(x => !x.IsCompleted));
            Assert.True(reported.Last().IsCompleted);
            foreach (var (value, _) in reported.SkipLast(1))
            {
                var parts = value.StepFileName.Split('-');
                // Each reported StepFileName is split back into its three values and filtered
                // again, to show it is a complete choice.
                Assert.True(Filter("1=" + parts[0], "2=" + parts[1], "3=" + parts[2]).IsSelected, value.StepFileName);
            }
        }

        /// <summary>
        /// Drops the final completion call, whose value may be null, which is why StepFileName is
        /// read with ?.
        /// </summary>
        static IEnumerable<string> BatchSteps(string extraData)
        {
            Package.Layout(withPrice: false, Package.Extra + extraData);
            var reported = new List<string>();
            using (var service = new ConfigService(Package.ProdId))
            {
                service.RaiseBatchBuildStepEvent((value, isCompleted) => reported.Add(value?.StepFileName));
            }
            return reported.SkipLast(1);
        }

        [Fact]
        public void BatchCoversEditRangesOfEveryForm()
        {
            // Only the edit range 100-500 by 50 varies here: 100, 150, …, 500 gives 9 names.
            var editFirst = BatchSteps("UPDATE PKG_CFG SET IsBuy=0 WHERE ItemID<3; DELETE FROM T1 WHERE Size<>'10';");
            Assert.Equal(new[] { "S1-10-100", "S1-10-500" }, new[] { editFirst.First(), editFirst.Last() });
            Assert.Equal(9, editFirst.Count());
            // A range with no upper bound still yields a finite batch: 6 names from 320 up to the
            // last value the test expects.
            var openEnded = BatchSteps("DELETE FROM T1 WHERE Size<>'10'; UPDATE T1 SET Length='[320~:32]';");
            Assert.Equal(new[] { "S1-10-320", "S1-10-21474720" }, new[] { openEnded.First(), openEnded.Last() });
            Assert.Equal(6, openEnded.Count());
            Assert.Equal(19, BatchSteps("UPDATE T1 SET Length='[100~<grid2>00:50]';").Count());
        }

        [Fact]
        public void RepositoryReopensDataDbAfterAMissingPriceDb()
        {
            Package.Layout(withPrice: false);
            // With no ProdSku.db, the price side returns null params. ChangeToManualDB reopens
            // data.db, so params come back.
            using var repository = new ConfigRepository(Package.ProdId, false);
            Assert.Null(repository.ChangeToPriceDB().GetParams());
            Assert.NotNull(repository.ChangeToManualDB().GetParams());
        }

        [Fact]
        public void ChangedOptionClearsTheChoicesThatNoLongerFit()
        {
            Package.Layout();
            // ParamID 1 marks Series as the changed item. S2 allows only size 30, so the size 10
            // choice is cleared while the SkuName shows 30.
            var result = Filter(false, 1, "1=S2", "2=10", "3=200", "2001=A");
            Assert.Equal("", result.Item(2).Value);
            Assert.Equal(new[] { "30" }, result.Item(2).Values);
            Assert.Equal("S2-30-200", result.SkuName);
        }

        [Fact]
        public void ExpressionPropertyWaitsForItsPlaceholders()
        {
            Package.Layout();
            // Item 901 stays out until its placeholder <grid3> has a value. With 150 it evaluates
            // to 300.
            var partial = Filter("1=S1", "2=10");
            Assert.False(partial.IsSelected);
            Assert.Null(partial.Item(901));
            Assert.Equal("300", Filter("1=S1", "2=10", "3=150", "2001=A").Item(901).Value);
        }

        [Fact]
        public void ConditionalTypeFollowsTheChosenValue()
        {
            Package.Layout();
            // Item 20's type "<grid1>=S1:combo|hidden" gives combo for S1 and falls back to hidden
            // for S2.
            Assert.Equal(ItemType.Combo, Filter("1=S1", "2=10", "3=150", "2001=A").Item(20).Type);
            Assert.Equal(ItemType.Hidden, Filter("1=S2", "2=30", "3=200", "2001=A").Item(20).Type);
            Package.Layout(extraData: "UPDATE PKG_CFG SET ItemType='<grid1>=S1:combo|<grid1>=S2:edit' WHERE ItemID=2;");
            using var service = new ConfigService(Package.ProdId);
            // With nothing chosen, neither branch matches and there is no fallback, so the type
            // comes out Hidden.
            Assert.Equal(ItemType.Hidden, service.GetBuyParams().Item(2).Type);
        }

        [Fact]
        public void ProdParamsWithoutPriceDb()
        {
            // Without the price database, Manual is empty and the first table's columns are items
            // 1, 2 and 3.
            Package.Layout(withPrice: false);
            using var service = new ConfigService(Package.ProdId);
            var prodParams = service.GetProdParams();
            Assert.Equal("", prodParams.Manual);
            Assert.Equal(new[] { 1, 2, 3 }, prodParams.Tables[0].Columns.Select(x => x.ID));
        }
    }
}
