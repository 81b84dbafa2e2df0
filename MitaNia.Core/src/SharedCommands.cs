namespace MitaNia.Core;
