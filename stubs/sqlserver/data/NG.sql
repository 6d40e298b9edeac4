-- Sample database NG for the SQL Server stand-in (stubs/sqlserver).
-- Companies 1 to 4 have an active module and companies 3 and 5 an inactive one.
CREATE TABLE bpm_pessoa (idpessoa INT PRIMARY KEY, nomepessoa NVARCHAR(100));
INSERT INTO bpm_pessoa VALUES (1, 'Alfa Comércio'), (2, 'Beta Indústria'), (3, 'Gama Serviços'), (4, 'Delta Varejo'), (5, 'Epsilon Ltda');
CREATE TABLE bpm_dadosempresaalmoxarifado (idpessoa INT, indativo BIT);
INSERT INTO bpm_dadosempresaalmoxarifado VALUES (1, 1), (5, 0);
CREATE TABLE bpm_dadosempresacompra (idpessoa INT, indativo BIT);
INSERT INTO bpm_dadosempresacompra VALUES (2, 1);
CREATE TABLE bpm_dadosempresacontabil (idpessoa INT, indativo BIT);
INSERT INTO bpm_dadosempresacontabil VALUES (1, 1), (3, 0);
CREATE TABLE bpm_dadosempresacrm (idpessoa INT, indativo BIT);
INSERT INTO bpm_dadosempresacrm VALUES (4, 1);
CREATE TABLE bpm_dadosempresafaturamento (idpessoa INT, indativo BIT);
INSERT INTO bpm_dadosempresafaturamento VALUES (1, 1), (2, 1);
CREATE TABLE bpm_dadosempresafinanceiro (idpessoa INT, indativo BIT);
INSERT INTO bpm_dadosempresafinanceiro VALUES (3, 1);
CREATE TABLE bpm_dadosempresafiscal (idpessoa INT, indativo BIT);
INSERT INTO bpm_dadosempresafiscal VALUES (2, 1), (5, 0);
CREATE TABLE bpm_dadosempresafolha (idpessoa INT, indativo BIT);
INSERT INTO bpm_dadosempresafolha VALUES (1, 1);
CREATE TABLE bpm_dadosempresaintegradorerp (idpessoa INT, indativo BIT);
INSERT INTO bpm_dadosempresaintegradorerp VALUES (4, 1);
CREATE TABLE bpm_dadosempresapatrimonio (idpessoa INT, indativo BIT);
INSERT INTO bpm_dadosempresapatrimonio VALUES (3, 0);
CREATE TABLE bpm_dadosempresaponto (idpessoa INT, indativo BIT);
INSERT INTO bpm_dadosempresaponto VALUES (1, 1);
CREATE TABLE bpm_dadosempresaprodutorrural (idpessoa INT, indativo BIT);
INSERT INTO bpm_dadosempresaprodutorrural VALUES (5, 0);
CREATE TABLE bpm_dadosempresatelog (idpessoa INT, indativo BIT);
INSERT INTO bpm_dadosempresatelog VALUES (2, 1);
CREATE TABLE bpm_dadosempresatributo (idpessoa INT, indativo BIT);
INSERT INTO bpm_dadosempresatributo VALUES (4, 1);
CREATE TABLE bpm_dadospessoafisica (idpessoa INT PRIMARY KEY);
INSERT INTO bpm_dadospessoafisica VALUES (101), (102), (103), (104), (105), (106), (107), (108), (109), (110);
-- Companies 2 and 4 have retail CNAEs; company 1 does not.
CREATE TABLE bpm_dadospessoajuridicacnae (idpessoa INT, idcnae INT);
INSERT INTO bpm_dadospessoajuridicacnae VALUES (1, 6201), (2, 2413), (4, 1198), (4, 1199);
