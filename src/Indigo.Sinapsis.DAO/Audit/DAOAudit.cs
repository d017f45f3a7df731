/*
 * Reads the current database row of an audited entity. The table is named after the Entity value,
 * and the row is looked up by its ID column. The result is a dictionary from column name to value,
 * or null when no row matches. The connection string comes from the configuration entry named
 * Sinapsis.
 */
using Indigo.Sinapsis.Core.Audit;
using Indigo.Standard.Data;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Configuration;

namespace Indigo.Sinapsis.DAO.Audit
{
    public class DAOAudit<T> : IData<T, Guid>
    {
        public object GetPreviousValue(Entity entity, Guid id)
        {
            try
            {
                using (var connection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["Sinapsis"].ConnectionString))
                {
                    connection.Open();
                    // The enum name is quoted as the table name, so PostgreSQL matches it
                    // case-sensitively and every Entity member must equal a table name exactly.
                    // For example, FileManager reads "FileManager".
                    using (var command = new NpgsqlCommand("SELECT * FROM \"" + entity + "\" WHERE \"ID\" = @id", connection))
                    {
                        command.Parameters.AddWithValue("id", id);
                        using (var reader = command.ExecuteReader())
                        {
                            if (!reader.Read())
                                return null;
                            var row = new Dictionary<string, object>();
                            for (int i = 0; i < reader.FieldCount; i++)
                                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                            return row;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure is wrapped, including a missing connection-string entry, which
                // fails on the null lookup result. Callers therefore see one ApplicationException
                // that names the entity.
                throw new ApplicationException("Audit Error: Reading Previous Value of " + entity, ex);
            }
        }
    }
}
