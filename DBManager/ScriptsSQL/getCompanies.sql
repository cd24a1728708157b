SELECT GuidCompany, RFC FROM [companies].dbo.Company
