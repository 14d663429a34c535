/*
 * Contract for receiving a pressed key and whether Ctrl is held.
 */
using System.Windows.Input;

namespace SQLServer2MongoDb.Interfaces {
    public interface ICaptureWindowEvent {
        void OnKeyDown(Key key, bool isPressCtrl);
    }
}
