-- Stand-in for the estimating program's own tables (the host's, not this project's), with one
-- small sample estimate, number 1. Statements are separated by GO, as Datastore.ExecMultipleScripts reads them.
Create Table costcentres (COS_ID Integer Not Null Primary Key, COS_QLINKCODE Integer, COS_NAME VarChar(100))
GO
Create Table product_data (PRD_RECORDLINK Integer Not Null Primary Key, PRD_NAME VarChar(50), PRD_PRICING VarChar(10), PRD_ENTRYTYPE Char(1), PRD_IS_STRUCTURE_PRODUCT SmallInt Default 0)
GO
Create Table product_link (PLK_ID Integer Not Null Primary Key, PLK_RECORDLINK Integer, PLK_QLINKCODE Integer, PLK_PARENTLINK Integer, PLK_NUM Integer)
GO
Create Table product_view (PRV_ID Integer Not Null Primary Key, PRV_NAME VarChar(50), PRV_PRICING VarChar(10), PRV_NUM Integer, PRV_ENTRYTYPE Char(1), PRV_LEVEL Integer, PRV_PARENTLINK Integer, PRV_FILTER Integer)
GO
Create Table WBS_COPY (WBS_ESTIMATE_ID Integer, WBS_OLD_BIZPRAC_ID Integer, WBS_NEW_BIZPRAC_ID Integer)
GO
Insert Into costcentres Values (1, 1, 'Groundworks')
GO
Insert Into costcentres Values (2, 1, 'Superstructure')
GO
Insert Into product_data Values (1, 'Excavation', 'm3', 'I', 0)
GO
Insert Into product_data Values (2, 'Concrete C30', 'm3', 'P', 0)
GO
Insert Into product_data Values (3, 'Formwork', 'm2', 'S', 0)
GO
Insert Into product_data Values (4, 'Preliminaries', '', 'H', 0)
GO
Insert Into product_data Values (5, 'Frame', 'item', 'S', 1)
GO
Insert Into product_link Values (1, 1, 1, 1, 1)
GO
Insert Into product_link Values (2, 4, 1, 1, 2)
GO
Insert Into product_link Values (3, 2, 1, 2, 1)
GO
Insert Into product_link Values (4, 3, 1, 2, 2)
GO
Insert Into product_link Values (5, 5, 1, 2, 3)
GO
Insert Into product_view Values (1, 'Foundations', 'item', 1, 'S', 0, 1, 0)
GO
Insert Into product_view Values (2, 'Frame', 'item', 2, 'S', 0, 1, 0)
GO
Insert Into product_view Values (3, 'Columns', 'item', 1, 'S', 1, 2, 0)
