using System.Text.Json;

namespace MitaNia.Core;
