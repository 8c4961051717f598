/*
 * Declares an empty class with no fields or methods.
 */
using System.Data.SqlClient;


namespace SupportBase
{
    class support_class
    {
    }
}
