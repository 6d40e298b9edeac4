-- Sample database NG_Folha for the SQL Server stand-in (stubs/sqlserver).
-- Company 1 has 5 registrations, company 2 has 3, company 4 has 1, and one has an owner with no bpm_pessoa row.
CREATE TABLE flh_registro (idregistro INT PRIMARY KEY, idowner INT, idpessoaregistro INT);
INSERT INTO flh_registro VALUES (1, 1, 101), (2, 1, 102), (3, 1, 103), (4, 1, 104), (5, 1, 105),
    (6, 2, 106), (7, 2, 107), (8, 2, 108), (9, 4, 109), (10, 99, 110);
