/*
 * Sets up the Caliburn.Micro bootstrapper for the app. The constructor calls Initialize, which
 * leads the framework to run Configure and fill the one SimpleContainer. OnStartup then shows the
 * shell view model as the root window. From then on, the framework's GetInstance, GetAllInstances
 * and BuildUp requests all go to that same container, so every service and view model comes from
 * the registrations made in Configure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Caliburn.Micro;
using L200XDesktopUI.ViewModels;
using L200XLibrary.Implementations;
using L200XLibrary.Interfaces;

namespace L200XDesktopUI
{
    /// <summary>
    /// Sets up the Dependency Inject Container (Caliburn.Micro) and launches the startup view
    /// </summary>
    class Bootstrapper : BootstrapperBase
    {
        private SimpleContainer _container = new SimpleContainer();

        public Bootstrapper()
        {
            Initialize();
        }

        protected override void Configure()
        {
            // Registering the container as an instance of itself lets classes ask for
            // SimpleContainer in their constructors.
            _container.Instance(_container);
            // PerRequest registrations hand out a new instance each time the interface is
            // resolved.
            _container.PerRequest<IInstrumentProgrammer, InstrumentProgrammer>();
            _container.PerRequest<IInstrumentStatusReader, InstrumentStatusReader>();
            _container.PerRequest<ICommandSender, CommandSender>();
            _container.PerRequest<IDataRecordParser, DataRecordParser>();
            _container.PerRequest<IRawBinaryFileReader, RawBinaryFileReader>();
            _container.PerRequest<IRawFileProcessor, RawFileProcessor>();
            _container.PerRequest<IScatterProcessor, ScatterProcessor>();
            _container.PerRequest<ITextFileWriter, TextFileWriter>();
            _container.PerRequest<ITextFileReader, TextFileReader>();
            _container.PerRequest<IDataRecordProcessor, DataRecordProcessor>();
            _container.PerRequest<IRawBinaryFileWriter, RawBinaryFileWriter>();
            
            // Singleton registrations share one instance across all resolutions, so publishers and
            // subscribers of the event aggregator, and all users of the connection repository, see
            // the same object.
            _container.Singleton<IWindowManager, WindowManager>();
            _container.Singleton<IEventAggregator, EventAggregator>();
            _container.Singleton<IConnectionRepository, ConnectionRepository>();
            
            // Registers, per request, every class in this assembly whose name ends with
            // "ViewModel", keyed by its full type name. A new view model therefore needs only that
            // naming convention.
            GetType().Assembly.GetTypes()
                .Where(type => type.IsClass)
                .Where(type => type.Name.EndsWith("ViewModel"))
                .ToList()
                .ForEach(viewModelType => _container.RegisterPerRequest(viewModelType, viewModelType.ToString(), viewModelType));
        }

        protected override void OnStartup(object sender, StartupEventArgs e)
        {
            // ShellViewModel resolves through GetInstance, using the registration from the
            // convention scan above.
            DisplayRootViewFor<ShellViewModel>();
        }

        protected override object GetInstance(Type service, string key)
        {
            return _container.GetInstance(service, key);
        }

        protected override IEnumerable<object> GetAllInstances(Type service)
        {
            return _container.GetAllInstances(service);
        }

        protected override void BuildUp(object instance)
        {
            _container.BuildUp(instance);
        }
    }
}
