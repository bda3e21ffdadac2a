/*
 * Runs a console demo of a cached repository over an in-memory customer list. Main wraps
 * CustomerRepository, a shared UnitOfWorkManage and a CachedFactory in a CacheRepository keyed by
 * Id, with Email added as a second key. It then loads, updates, commits and loads again, printing
 * each result. The repository prints a line whenever Query runs, so the console output shows which
 * loads reached the underlying store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Raldatro.Framework.Caching;
using Raldatro.Framework.Infrastructure;

namespace Raldatro.Framework.Example
{
    /// <summary>
    /// The entity that the example caches.
    /// </summary>
    public class Customer
    {
        public int Id { get; set; }

        public string Email { get; set; }

        public string Name { get; set; }
    }

    /// <summary>
    /// A small in-memory store, where a database repository would stand.
    /// </summary>
    public class CustomerRepository : IRepository<Customer, int>
    {
        private List<Customer> Customers { get; } = new List<Customer> { new Customer { Id = 1, Email = "ann@example.org", Name = "Ann" } };

        public IQueryable<Customer> Query()
        {
            Console.WriteLine("  (repository queried)");
            return this.Customers.AsQueryable();
        }

        public void Insert(Customer entity)
        {
            this.Customers.Add(entity);
        }

        public void Update(Customer entity)
        {
            // FindIndex gives -1 when no customer has the id, and indexing with -1 throws
            // ArgumentOutOfRangeException, so only an existing customer can be replaced.
            this.Customers[this.Customers.FindIndex(c => c.Id == entity.Id)] = entity;
        }

        public void Delete(Customer entity)
        {
            // Removes every customer with the matching id; an unknown id removes nothing and does
            // not throw.
            this.Customers.RemoveAll(c => c.Id == entity.Id);
        }
    }

    /// <summary>
    /// Loads a customer by id and by e-mail through the caches, updates it, commits, and loads it
    /// again.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var unitOfWork = new UnitOfWorkManage();
            var customers = new CacheRepository<Customer, int>(new CustomerRepository(), unitOfWork, new CachedFactory(), c => c.Id)
                .AddKey(c => c.Email);

            Print("by id", customers.Load(1));
            Print("by e-mail", customers.Load(c => c.Email, "ann@example.org"));
            customers.Update(new Customer { Id = 1, Email = "ann@example.org", Name = "Ann Lee" });
            // Commit runs the given action and then raises OnCommitCompleted for its subscribers;
            // the action here only prints.
            unitOfWork.Commit(() => Console.WriteLine("committed"));
            Print("by id after commit", customers.Load(1));
        }

        private static void Print(string how, Customer customer)
        {
            // customer is not checked, so a load that returns null throws NullReferenceException
            // here.
            Console.WriteLine("{0}: {1} {2} <{3}>", how, customer.Id, customer.Name, customer.Email);
        }
    }
}
