-- Test schema for DZService: a table with Korean column names and the procedures the tests call.
DROP TABLE IF EXISTS 거래처;
CREATE TABLE 거래처 (
    코드 VARCHAR(10) NOT NULL PRIMARY KEY,
    이름 VARCHAR(50) NOT NULL,
    지역 VARCHAR(20),
    금액 DECIMAL(12, 2)
);

DELIMITER //
CREATE OR REPLACE PROCEDURE reset_customer()
BEGIN
    DELETE FROM 거래처;
    INSERT INTO 거래처 VALUES ('A01', '가나', '서울', 100.50), ('A02', '다라', '서울', 200), ('A03', '마바', '부산', 300);
END //
CREATE OR REPLACE PROCEDURE sel_customer(IN 지역 VARCHAR(20))
    SELECT * FROM 거래처 c WHERE c.지역 = 지역 ORDER BY c.코드 //
CREATE OR REPLACE PROCEDURE sel_one(IN 코드 VARCHAR(10))
    SELECT * FROM 거래처 c WHERE c.코드 = 코드 //
CREATE OR REPLACE PROCEDURE ins_customer(IN 코드 VARCHAR(10), IN 이름 VARCHAR(50), IN 지역 VARCHAR(20), IN 금액 DECIMAL(12, 2))
    INSERT INTO 거래처 VALUES (코드, 이름, 지역, 금액) //
CREATE OR REPLACE PROCEDURE upd_customer(IN 코드 VARCHAR(10), IN 이름 VARCHAR(50), IN 지역 VARCHAR(20), IN 금액 DECIMAL(12, 2))
    UPDATE 거래처 c SET c.이름 = 이름, c.지역 = 지역, c.금액 = 금액 WHERE c.코드 = 코드 //
CREATE OR REPLACE PROCEDURE del_customer(IN 코드 VARCHAR(10), IN 이름 VARCHAR(50), IN 지역 VARCHAR(20), IN 금액 DECIMAL(12, 2))
    DELETE FROM 거래처 WHERE 거래처.코드 = 코드 //
CREATE OR REPLACE PROCEDURE ins_customer_out(INOUT 코드 VARCHAR(10), INOUT 이름 VARCHAR(50), INOUT 지역 VARCHAR(20), INOUT 금액 DECIMAL(12, 2))
BEGIN
    SET 지역 = '등록';
    INSERT INTO 거래처 VALUES (코드, 이름, 지역, 금액);
END //
CREATE OR REPLACE PROCEDURE raise_amount(IN 지역 VARCHAR(20))
    UPDATE 거래처 c SET c.금액 = c.금액 + 1 WHERE c.지역 = 지역 //
CREATE OR REPLACE PROCEDURE count_customer(INOUT 지역 VARCHAR(20), INOUT 건수 VARCHAR(10))
    SELECT COUNT(*) INTO 건수 FROM 거래처 c WHERE c.지역 = 지역 //
DELIMITER ;
