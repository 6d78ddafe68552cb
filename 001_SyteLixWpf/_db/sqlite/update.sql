-- SyteLix SQLite upgrade, run on the existing database by `SyteLix.Wpf.exe --update-db`
-- (one transaction; "duplicate column" and "no such table" errors are skipped, so it can run
-- again). It adds what a database made before the stock card and the item extras lacks.

CREATE TABLE IF NOT EXISTS "StockMovements" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_StockMovements" PRIMARY KEY AUTOINCREMENT,
    "ItemId" INTEGER NOT NULL,
    "ItemGId" TEXT NOT NULL,
    "ItemCode" TEXT NOT NULL,
    "ItemName" TEXT NOT NULL,
    "MoveType" INTEGER NOT NULL,
    "MoveDate" TEXT NOT NULL,
    "QtyIn" REAL NOT NULL,
    "QtyOut" REAL NOT NULL,
    "BalanceBefore" REAL NOT NULL,
    "BalanceAfter" REAL NOT NULL,
    "UnitPrice" REAL NOT NULL,
    "RefType" TEXT NOT NULL,
    "RefId" INTEGER NOT NULL,
    "RefNumber" INTEGER NOT NULL,
    "Notes" TEXT NOT NULL,
    "CreatedBy" TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS "ItemAddition" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_ItemAddition" PRIMARY KEY AUTOINCREMENT,
    "Name" TEXT NOT NULL,
    "AddedBy" TEXT NOT NULL,
    "AddDate" TEXT NOT NULL,
    "IsDeleted" INTEGER NOT NULL
);
