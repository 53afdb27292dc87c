// Stand-in for the VallaLio.Seed framework (not to be had): its unit of work.
using Microsoft.EntityFrameworkCore;

namespace VallaLio.Seed.NLayer.Data
{
    public interface IDataContext
    {
        DbSet<T> Set<T>() where T : class;

        int SaveChanges();
    }
}
