/*
 * An Autofac module that keeps the assembly it is given but registers nothing, because its Load
 * method is empty.
 */
using Autofac;
using System.Reflection;

namespace Dravodor.AutoUpdater.WinService
{
    public class MainModule : Autofac.Module
    {
        private Assembly mainModulesAssembly;

        public MainModule(Assembly mainModulesAssembly)
        {
            this.mainModulesAssembly = mainModulesAssembly;
        }

        protected override void Load(ContainerBuilder builder)
        {
        }
    }
}
