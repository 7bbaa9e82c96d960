-- Sample product package. The part above the ProdSku.db line goes into db/<version>/data.db, the
-- part below it into db/ProdSku.db; both get PKG_CFG from ProdRepository.CreateSelectionTable first.
CREATE TABLE T1 (Series varchar, Size varchar, Length varchar, OnFeature varchar, OffFeature varchar);
INSERT INTO T1 VALUES ('S1', '10', '[100~500:50]', 'F1', 'F2'), ('S1', '20', '[100~800:50]', 'F1', ''), ('S2', '30', '[200~600:100]', 'F3', 'F2');
INSERT INTO PKG_CFG (ItemID, ItemName, ItemType, IsBuy, IsSize, Dimension, AltDataSource, ValueList, RelationField, OnFeature, OffFeature, AltDataFile, IsPrice, IsPublic) VALUES
 (1, 'Series', 'combo', 1, 0, '', 'T1', '{Series}', '', '', '', '', 0, 0),
 (2, 'Size', 'combo', 1, 0, '', 'T1', '{Size}', '{<grid1>}', '', '', '', 0, 0),
 (3, 'Length', 'edit', 1, 0, 'L', 'T1', '{Length}', '{<grid1>,<grid2>}', '', '', '', 0, 0),
 (10, 'Feature', 'hidden', 0, 0, 'Feature', 'T1', '{OnFeature}', '{<grid1>,<grid2>}', '[OnFeature]', '[OffFeature]', 'body', 0, 0),
 (1003, 'SkuName', 'disabled', 0, 0, '', '', '{<grid1>-<grid2>-<grid3>}', '', '', '', '', 0, 0),
 (1005, 'SourceFile', 'hidden', 0, 0, '', '', '{<grid1>.prt}', '', '', '', '', 0, 0);
-- ProdSku.db
CREATE TABLE PRICE_OPT (Grade varchar);
INSERT INTO PRICE_OPT VALUES ('A'), ('B');
INSERT INTO PKG_CFG (ItemID, ItemName, ItemType, IsBuy, IsSize, Dimension, AltDataSource, ValueList, RelationField, OnFeature, OffFeature, AltDataFile, IsPrice, IsPublic) VALUES
 (2001, 'Grade', 'combo', 1, 1, '', 'PRICE_OPT', '{Grade}', '', '', '', '', 1, 0);
CREATE TABLE PKG_PRICE_DETAIL (Series varchar, Grade varchar, Length_Min varchar, Length_Max varchar, 价格 varchar);
INSERT INTO PKG_PRICE_DETAIL VALUES ('S1', 'A', '100', '500', '12345'), ('S1', 'B', '100', '800', '20000'), ('S2', 'A', '200', '600', '30000');
