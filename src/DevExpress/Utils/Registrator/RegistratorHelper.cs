/*
 * Passes types from the current application domain's loaded assemblies to a caller's handler
 * during construction, skipping assemblies on a fixed exclusion list and, when a base type is
 * given, types not deriving from it.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel.Design;
using System.Reflection;
using System.Globalization;

namespace DevExpress.Utils.Registrator {
	public class RegistratorHelper {
		/// <summary>
		/// Lowercase assembly names to skip; a name must match an entry exactly, so
		/// "System.Drawing" is skipped but "System.Xml.Linq" is not.
		/// </summary>
		private string[] systemNames = new string[]{
			"mscorlib", "system.windows.forms", "microsoft.vsdesigner", 
			"system.data", "system.drawing", "system", "system.design",
			"envdte", "microsoft.visualbasic", "office", "microsoft.visualstudio", 
			"vslangproj", "system.xml", 
			"DevExpress.Utils.v10.1".ToLower(), "DevExpress.XtraGrid.v10.1".ToLower(), 
			"DevExpress.XtraEditors.v10.1".ToLower(), "DevExpress.Data.v10.1".ToLower(), 
			"DevExpress.XtraNavBar.v10.1".ToLower()};
		public RegistratorHelper(CheckTypeHandler handler, Type baseType, IDesignerHost designerHost) {
			// A null handler means nothing is scanned.
			if (handler == null) return;
			RegisterUserItems(handler, baseType, designerHost);
		}
		protected virtual void RegisterUserItems(CheckTypeHandler handler, Type baseType, IDesignerHost designerHost) {
			// An exception while scanning one assembly, as from GetTypes, skips only that assembly.
			try {
				try {
					if (designerHost != null) designerHost.GetType(designerHost.RootComponentClassName);
				} catch { }
			Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
			if(assemblies == null || assemblies.Length == 0) return;
			foreach(Assembly assembly in assemblies) {
				if(Array.IndexOf(systemNames, assembly.GetName().Name.ToLower(CultureInfo.InvariantCulture)) == -1) {
					try {
					foreach(Type type in assembly.GetTypes()) {
						// IsSubclassOf is false for baseType itself, so baseType is never passed;
						// a null baseType passes every type.
						if(baseType == null || type.IsSubclassOf(baseType)) handler(type);
					}
					} catch { }
				}
			}
			} catch { }
		}
	}
}
