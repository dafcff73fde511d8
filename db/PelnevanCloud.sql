-- The PelnevanCloud database: the clients that stereo.exe registers (InsertOrUpdateDB).
CREATE DATABASE IF NOT EXISTS PelnevanCloud;
USE PelnevanCloud;

CREATE TABLE IF NOT EXISTS Clients (
    MacAddress VARCHAR(64) NOT NULL PRIMARY KEY,
    SessionId VARCHAR(64) NOT NULL
);

DELIMITER //
CREATE OR REPLACE PROCEDURE SP_Insert(IN p_MacAddress VARCHAR(64), IN p_SessionId VARCHAR(64))
BEGIN
    INSERT INTO Clients (MacAddress, SessionId) VALUES (p_MacAddress, p_SessionId)
        ON DUPLICATE KEY UPDATE SessionId = p_SessionId;
END //
DELIMITER ;
