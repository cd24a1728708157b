UPDATE [DOCUMENT_CONTEMT].dbo.DocumentContent SET Content = NULL, Folder = '[DIRECTORY]' WHERE GuidDocument = '[GUID]'
