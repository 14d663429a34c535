/*
 * Dialog content with settable yes and close callbacks and a read-only confirm-on-close flag.
 */
using System;

namespace SQLServer2MongoDb.Interfaces {
    public interface IDialogContent {
        Action OnYesClick {
            get;
            set;
        }

        Action OnCloseClick {
            get;
            set;
        }

        bool ConfirmWhenClose {
            get;
        }
    }
}
