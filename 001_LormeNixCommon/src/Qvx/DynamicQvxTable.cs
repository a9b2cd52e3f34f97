/*
 * Adapts a QvxTable so that its fields and rows come from delegates set at run time. Fields given
 * to the constructor are used as they are. Otherwise GetFields is called on the first read of
 * Fields and the result is cached.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LormeNix.Common.Utilities;
using GarvovexView.Qvx.QvxLibrary;

namespace LormeNix.Common.Qvx
{
    public class DynamicQvxTable : QvxTable
    {
        private QvxField[] fields;

        public DynamicQvxTable(QvxField[] fields = null)
        {
            // Reading GetRows builds a handler that calls GetTableRows only when the handler is
            // invoked. Storing that handler in base.GetRows lets GetTableRows be assigned after
            // construction.
            this.GetRows = this.GetRows;
            this.fields = this.Fields = fields;
            this.HasFieldsPopulated = fields != null;
        }

        public Func<DynamicQvxTable, QvxField[]> GetFields { get; set; }

        public new QvxField[] Fields
        {
            get
            {
                if (this.fields == null)
                {
                    // The loaded fields are kept in base.Fields too, for readers of the QvxTable.
                    this.fields = base.Fields = GetFields(this);
                }
                return fields;
            }
            set
            {
                base.Fields = value;
            }
        }

        public Func<IEnumerable<QvxDataRow>> GetTableRows { get; set; }

        public new GetRowsHandler GetRows
        {
            get
            {
                return new GetRowsHandler(  () =>  GetTableRows() );
            }
            set
            {
                base.GetRows = value;
            }
        }

        public bool HasFieldsPopulated { get; private set; }
    }
}
