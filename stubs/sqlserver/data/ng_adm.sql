-- Sample database ng_adm for the SQL Server stand-in (stubs/sqlserver).
-- XML entries (IDORIGEMREGISTRO = 7): October 2026 has 8 (company 1: 4, company 4: 3, company 2: 1),
-- November 2026 has 4, beside 5 entries of another origin.
CREATE TABLE adm_movimento (idmovimento INT PRIMARY KEY, IDOWNER INT, IDORIGEMREGISTRO INT, datahoralog DATETIME);
INSERT INTO adm_movimento VALUES
    (1, 1, 7, '2026-10-01 08:00:00'), (2, 1, 7, '2026-10-02 09:30:00'), (3, 1, 7, '2026-10-15 10:00:00'),
    (4, 1, 7, '2026-10-31 23:59:00'), (5, 4, 7, '2026-10-05 11:00:00'), (6, 4, 7, '2026-10-06 12:00:00'),
    (7, 4, 7, '2026-10-07 13:00:00'), (8, 2, 7, '2026-10-20 14:00:00'), (9, 4, 7, '2026-11-03 08:00:00'),
    (10, 4, 7, '2026-11-04 08:00:00'), (11, 1, 7, '2026-11-05 08:00:00'), (12, 1, 7, '2026-11-06 08:00:00'),
    (13, 1, 1, '2026-11-07 08:00:00'), (14, 1, 1, '2026-11-08 08:00:00'), (15, 2, 1, '2026-11-09 08:00:00'),
    (16, 3, 1, '2026-11-10 08:00:00'), (17, 4, 1, '2026-11-11 08:00:00');
