/*
 * Base visitor over database descriptor parts. Each Visit method is an empty virtual, so a
 * subclass overrides only the kinds it handles.
 */
namespace CslaDBA 
{
    public abstract class DatabaseDescriptorVisitor
    {
        public DatabaseDescriptorVisitor()
        {

        }

        public virtual void VisitTable(TableDescriptor table)
        {
        }

        public virtual void VisitColumn(ColumnDescriptor column)
        {

        }

        public virtual void VisitSqlCmd(SqlCommandDescriptor sql)
        {

        }

        public virtual void VisitSproc(StoredProcedureDescriptor sp)
        {

        }
    }
}
