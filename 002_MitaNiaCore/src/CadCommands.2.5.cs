using System.Dynamic;

namespace MitaNia.Core;
