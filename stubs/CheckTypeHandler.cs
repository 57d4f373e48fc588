// Stand-in for the CheckTypeHandler delegate of DevExpress.Utils, which no package registry here serves.
using System;

namespace DevExpress.Utils.Registrator
{
    public delegate void CheckTypeHandler(Type type);
}
