/*
 * Maps string keys to Xamarin.Forms page types and pushes the resulting pages, normally or
 * modally, onto the navigation context captured by Initialize. Configure registers a key with a
 * Type. The first navigation to that key builds the page by reflection and replaces the dictionary
 * entry with the instance, so later navigations reuse that same page. A parameter selects a
 * one-argument constructor on first build; on later calls it goes instead to a SetParameter method
 * on the page's binding context. CurrentPageKey reads Application.Current.MainPage's stack rather
 * than the captured context.
 */
using GalaSoft.MvvmLight.Views;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using System.Reflection;
using System.Linq;

namespace BralaDex.Services
{
    public class NavigationService : INavigationServiceWithModal, INavigationService
    {
        #region Dada privada
        /// <summary>
        /// Set only by Initialize and null before it, in which case the push and pop calls below
        /// are skipped by the null-conditional operator.
        /// </summary>
        private INavigation m_inNavigation = null;
        #endregion

        #region Atributos
        /// <summary>
        /// Each value is either a Type (registered but not yet built) or the Page instance built
        /// from it; reads and writes lock on this dictionary.
        /// </summary>
        private readonly Dictionary<string, object> m_arPages = new Dictionary<string, object>();

        /// <summary>
        /// Indica el context que maneja la navegación
        /// </summary>
        public INavigation NavigationContext
        {
            get
            {
                return this.m_inNavigation;
            }
        }

        /// <summary>
        /// Chave da última posición
        /// </summary>
        public string CurrentPageKey
        {
            get
            {
                lock (this.m_arPages)
                {
                    if (null == Application.Current.MainPage)
                        return null;

                    var inNavigation = Application.Current.MainPage.Navigation;
                    if (null == inNavigation)
                        return null;

                    var inPages = inNavigation.NavigationStack;
                    if (null == inPages)
                        return null;

                    if (inPages.Count == 0)
                        return null;

                    var inPage = inPages[inPages.Count - 1];
                    if (null == inPage)
                        return null;

                    // Only entries already built into instances can match, because an unbuilt
                    // entry holds a Type object whose own type is never the page type; the first
                    // matching key is returned.
                    Type tyPage = inPage.GetType();
                    foreach (var arPage in this.m_arPages)
                    {
                        if (arPage.Value.GetType() == tyPage)
                            return arPage.Key;
                    }
                }

                return null;
            }
        }
        #endregion

        #region Métodos públicos

        /// <summary>
        /// Inicialización recibe x navegacion princpipal
        /// </summary>
        public void Initialize(Page navigationPage)
        {
            // Only the Navigation of the given page is kept, so every later push and pop goes
            // through that page's stack.
            this.m_inNavigation = navigationPage.Navigation;
        }

        /// <summary>
        /// Método de retroceso
        /// </summary>
        public void GoBack()
        {
            // The pop task is not awaited, so the call returns before the page is removed.
            this.m_inNavigation?.PopAsync();
        }


        /// <summary>
        /// Navegación a página
        /// </summary>
        public void NavigateTo(string pageKey)
        {
            this.NavigateTo(pageKey, null);
        }

        /// <summary>
        /// Navegación a página
        /// </summary>
        public void NavigateTo(string pageKey, object parameter)
        {
            // Navigation without an explicit flag is animated.
            this.NavigateTo(pageKey, parameter, true);
        }

        /// <summary>
        /// Navegación a página
        /// </summary>
        public void NavigateTo(string pageKey, object parameter, bool animate)
        {
            Page inPage = this.getPage(pageKey, parameter);
            // inPage is null only when the constructed object is not a Page; an unknown key throws
            // in getPage instead.
            if (null != inPage)
                this.m_inNavigation?.PushAsync(inPage, animate);
        }

        /// <summary>
        /// Navegación a página Modal
        /// </summary>
        public Task ModalNavigateTo(string pageKey)
        {
            return this.ModalNavigateTo(pageKey, null, true);
        }

        /// <summary>
        /// Navegación a páguina mdoal
        /// </summary>
        public Task ModalNavigateTo(string pageKey, object parameter, bool animate = true)
        {
            Page inPage = this.getPage(pageKey, parameter);
            // A completed task with a null result stands in for a page that could not be built as
            // a Page.
            if (null == inPage)
                return System.Threading.Tasks.Task.FromResult<Page>(null);

            return this.m_inNavigation?.PushModalAsync(inPage, animate);
        }

        /// <summary>
        /// Configura una página
        /// </summary>
        public void Configure(string pageKey, Type pageType)
        {
            lock (this.m_arPages)
            {
                if (this.m_arPages.ContainsKey(pageKey))
                {
                    // Re-configuring stores the Type again, dropping any cached instance, so the
                    // next navigation to this key builds a new page.
                    this.m_arPages[pageKey] = pageType;
                    return;
                }

                this.m_arPages.Add(pageKey, pageType);
            }
        }

        /// <summary>
        /// Cierra el Modal que se presenta
        /// </summary>
        public Task ModalDismiss()
        {
            return this.m_inNavigation?.PopModalAsync();
        }
        #endregion

        #region Métodos privados

        /// <summary>
        /// Obtiene la página del diccionario, creándola si aún no existe
        /// </summary>
        private Page getPage(string pageKey, object parameter)
        {
            lock (this.m_arPages)
            {
                if (!this.m_arPages.ContainsKey(pageKey))
                    throw new ArgumentException($"Unknown page: {pageKey}. Has NavigationService.Configure been called?", nameof(pageKey));

                // Cached instance path: the constructor is not run again, so a parameter can only
                // reach the page through its binding context.
                if (this.m_arPages[pageKey] is Page)
                {
                    object ciPage = this.m_arPages[pageKey];
                    if (null != parameter)
                    {
                        var inBindable = ((Page)ciPage).BindingContext;
                        if (null != inBindable)
                        {
                            // Matches only a public method named SetParameter taking exactly one
                            // object argument; if there is no binding context or no such method,
                            // the parameter is ignored.
                            MethodInfo miSetParameter = inBindable.GetType().GetRuntimeMethod("SetParameter", new[] { typeof(object) });
                            if (miSetParameter != null)
                                miSetParameter.Invoke(inBindable, new[] { parameter });
                        }
                    }

                    return (Page)ciPage;
                }

                // The cast holds because a value that is not a Page is a Type registered by
                // Configure.
                Type tyPage = (Type)this.m_arPages[pageKey];
                ConstructorInfo ciConstructor = null;
                object[] arParameters = null;
                if (null == parameter)
                {
                    ciConstructor = tyPage
                        .GetTypeInfo()
                        .DeclaredConstructors
                        .FirstOrDefault(c => !c.GetParameters().Any());

                    arParameters = new object[0];
                }
                else
                {
                    // Requires an exact type match: a string parameter finds a constructor taking
                    // string but not one taking object.
                    ciConstructor = tyPage
                        .GetTypeInfo()
                        .DeclaredConstructors
                        .FirstOrDefault(c =>
                        {
                            var inParameters = c.GetParameters();
                            return inParameters.Length == 1 &&
                                   inParameters[0].ParameterType == parameter.GetType();
                        });

                    arParameters = new[] { parameter };
                }

                // Thrown while the entry still holds the Type, so a later call with a suitable
                // parameter can still build the page.
                if (null == ciConstructor)
                    throw new InvalidOperationException("Unable to find approved constructor for " + pageKey);

                Page inPage = ciConstructor.Invoke(arParameters) as Page;
                // Caching here means the next call for this key takes the instance path above and
                // never reaches the constructor lookup.
                this.m_arPages[pageKey] = inPage;

                return inPage;
            }
        }
        #endregion
    }
}
