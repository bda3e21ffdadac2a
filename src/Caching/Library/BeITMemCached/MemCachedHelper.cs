namespace Raldatro.Framework.Caching.Library.BeITMemCached
{
}
