-- The ERP's store of shop credentials, one row a shop and platform.
CREATE TABLE KSCustomer (
    KSCustomer_ID TEXT PRIMARY KEY,
    KS2Customer_ID TEXT,
    PlatformType INTEGER,
    AppKey TEXT,
    AppSecret TEXT,
    SellerNo TEXT
);
