-- The tables that the report and the item detail list read.
CREATE TABLE IF NOT EXISTS items (
    itemid     VARCHAR(32) PRIMARY KEY,
    itemstring VARCHAR(255),
    barcode    VARCHAR(255),
    itemparent VARCHAR(32),
    itemtype   VARCHAR(16),
    prop1      DECIMAL(18, 4),
    prop2      DECIMAL(18, 4)
);

CREATE TABLE IF NOT EXISTS invoicesdet (
    theitemid VARCHAR(32) NOT NULL,
    quantity  DECIMAL(18, 4) NOT NULL
);

CREATE TABLE IF NOT EXISTS ordersdet (
    theitemid VARCHAR(32) NOT NULL,
    quantity  DECIMAL(18, 4) NOT NULL
);
