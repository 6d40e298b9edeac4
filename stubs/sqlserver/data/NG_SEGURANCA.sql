-- Sample database NG_SEGURANCA for the SQL Server stand-in (stubs/sqlserver).
CREATE TABLE seg_cliente (idcliente INT PRIMARY KEY, nome NVARCHAR(100));
INSERT INTO seg_cliente VALUES (1234, 'Cliente Exemplo Ltda'), (1300, 'Outro Cliente S.A.');
