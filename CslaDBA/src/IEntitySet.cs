/*
 * Extends IBindingList with the entity type, paging values (page size, page number, total row
 * count), a SQL command text and a factory for new entities.
 */
using System;
using System.ComponentModel;

namespace CslaDBA
{
    public interface IEntitySet : IBindingList
    {
        Type EntityType
        {
            get;
            set;
        }

        int PageSize
        {
            get;
            set;
        }

        int PageNumber
        {
            get;
            set;
        }

        int TotalRowCount
        {
            get;
            set;
        }

        string SqlCommand
        {
            get;
            set;
        }

        IEntity CreateEntity();
    }
}
