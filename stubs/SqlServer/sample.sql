-- Sample data for the SQL Server stand-in: two registered companies, and the document and other
-- content databases of the first, with a few contents still in them.
CREATE DATABASE companies;
CREATE TABLE [companies].dbo.Company (GuidCompany NVARCHAR(36), RFC NVARCHAR(13));
INSERT INTO [companies].dbo.Company (GuidCompany, RFC) VALUES
    ('6f1c2a3e-0b4d-4e5f-8a9b-1c2d3e4f5a6b', 'AAA010101AAA'),
    ('7a2b3c4d-1e5f-4a6b-9c8d-2e3f4a5b6c7d', 'BBB020202BBB');

CREATE DATABASE [document_6f1c2a3e-0b4d-4e5f-8a9b-1c2d3e4f5a6b_content];
CREATE TABLE [document_6f1c2a3e-0b4d-4e5f-8a9b-1c2d3e4f5a6b_content].dbo.DocumentContent (GuidDocument NVARCHAR(36), Content NTEXT, Folder NVARCHAR(1));
INSERT INTO [document_6f1c2a3e-0b4d-4e5f-8a9b-1c2d3e4f5a6b_content].dbo.DocumentContent (GuidDocument, Content) VALUES
    ('d1000000-0000-4000-8000-000000000001', '<Invoice Folio="1" Total="100.00" />'),
    ('d1000000-0000-4000-8000-000000000002', '<Invoice Folio="2" Total="250.50" />'),
    ('d1000000-0000-4000-8000-000000000003', '<Invoice Folio="3" Total="75.25" />');

CREATE DATABASE [other_6f1c2a3e-0b4d-4e5f-8a9b-1c2d3e4f5a6b_content];
CREATE TABLE [other_6f1c2a3e-0b4d-4e5f-8a9b-1c2d3e4f5a6b_content].dbo.DocumentContent (GuidDocument NVARCHAR(36), Content NTEXT, Folder NVARCHAR(1));
INSERT INTO [other_6f1c2a3e-0b4d-4e5f-8a9b-1c2d3e4f5a6b_content].dbo.DocumentContent (GuidDocument, Content) VALUES
    ('e1000000-0000-4000-8000-000000000001', '<Receipt Number="1" />'),
    ('e1000000-0000-4000-8000-000000000002', '<Receipt Number="2" />');
