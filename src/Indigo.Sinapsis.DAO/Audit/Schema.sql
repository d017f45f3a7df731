CREATE TABLE "FileManager" ("ID" uuid PRIMARY KEY, "Name" text, "ContainerName" text);
