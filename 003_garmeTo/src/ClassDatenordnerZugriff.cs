/*
 * Counted handle to an open data folder: creating it raises the folder's access count, and close,
 * Dispose or the finalizer lowers it, closing the folder through the list at zero.
 */
using System;
using System.Threading.Tasks;

namespace garmeTo {
	public class ClassDatenordnerZugriff : IDisposable {
		public ClassDatenordnerList actList;
		public ClassDatenordner actDatenordner;

		public ClassDatenordnerZugriff(ClassDatenordnerList list, ClassDatenordner datenordner) {
			this.actList = list;
			this.actDatenordner = datenordner;
			datenordner.actZugriffe++;
		}

		~ClassDatenordnerZugriff() {
			try {
				// The finalizer defers close to a task and sends any error to the list's error
				// event.
				Task.Run(() => {
					try {
						this.close();
					}
					catch (Exception e) {
						this.actList?.raiseFehlerEvent(e);
					}
				});
			}
			catch (Exception e) {
				this.actList.raiseFehlerEvent(e);
			}
		}

		public void close() {
			if (this.actDatenordner == null) {
				return;
			}

			lock (this.actList) {
				this.actDatenordner.actZugriffe--;
				if (this.actDatenordner.actZugriffe <= 0) {
					this.actList.closeDatenordner(this.actDatenordner);
				}
				// Clearing the reference makes later close calls do nothing.
				this.actDatenordner = null;
			}
		}

		public void Dispose() {
			this.close();
		}
	}
}
