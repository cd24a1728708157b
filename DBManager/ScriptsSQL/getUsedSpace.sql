USE [DBNAME]
EXEC sp_spaceused
