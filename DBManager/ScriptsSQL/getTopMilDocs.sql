SELECT TOP 1000 GuidDocument, Content FROM [DOCUMENT_CONTEMT].dbo.DocumentContent WHERE Content IS NOT NULL
