CREATE TABLE Lunch (
	LunchDay datetime NOT NULL PRIMARY KEY,
	Menu1 nvarchar(255) NULL,
	Menu2 nvarchar(255) NULL
)
