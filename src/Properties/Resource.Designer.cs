namespace PluginInstance.Properties {
    /// <summary>
    ///   Класс ресурса со строгой типизацией для поиска локализованных строк и пр.
    /// </summary>
    // Этот класс был автоматически создан средством StronglyTypedResourceBuilder
    // с помощью такого средства, как ResGen или Visual Studio.
    // Чтобы добавить или удалить член, измените файл .ResX и снова запустите ResGen
    // с параметром /str или перестройте свой проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resource {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resource() {
        }
        
        /// <summary>
        ///   Возврат кэшированного экземпляра ResourceManager, используемого этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("PluginInstance.Properties.Resource", typeof(Resource).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Переопределяет свойство CurrentUICulture текущего потока для всех
        ///   обращений к ресурсу с помощью этого класса ресурса со строгой типизацией.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Ошибка при получении ответа от сервера: {0}.
        /// </summary>
        public static string ApiClientUnsuccessfullResponseError {
            get {
                return ResourceManager.GetString("ApiClientUnsuccessfullResponseError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Данный сертификат уже продан и не может быть снова продан!.
        /// </summary>
        public static string CertificateSellServiceCerticateUnavailableForSell {
            get {
                return ResourceManager.GetString("CertificateSellServiceCerticateUnavailableForSell", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Продукт для пополнения баланса сертификата не найден!.
        /// </summary>
        public static string CertificateSellServiceProductForRefillNotFoundError {
            get {
                return ResourceManager.GetString("CertificateSellServiceProductForRefillNotFoundError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Пополнить баланс.
        /// </summary>
        public static string CertificateViewButtonAdd {
            get {
                return ResourceManager.GetString("CertificateViewButtonAdd", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Закрыть.
        /// </summary>
        public static string CertificateViewButtonClose {
            get {
                return ResourceManager.GetString("CertificateViewButtonClose", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Редактировать.
        /// </summary>
        public static string CertificateViewButtonEdit {
            get {
                return ResourceManager.GetString("CertificateViewButtonEdit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Удалить.
        /// </summary>
        public static string CertificateViewButtonRemove {
            get {
                return ResourceManager.GetString("CertificateViewButtonRemove", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Сертификаты.
        /// </summary>
        public static string CertificateViewTitle {
            get {
                return ResourceManager.GetString("CertificateViewTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Не найдены данные страницы {0}.
        /// </summary>
        public static string CustomButtonWithViewHandlerPageSettingsNotFoundError {
            get {
                return ResourceManager.GetString("CustomButtonWithViewHandlerPageSettingsNotFoundError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Неожиданная ошибка при открытии страницы {0}.
        /// </summary>
        public static string CustomButtonWithViewHandlerUnexpectedFormLoadError {
            get {
                return ResourceManager.GetString("CustomButtonWithViewHandlerUnexpectedFormLoadError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на всем.
        /// </summary>
        public static string EveryOne {
            get {
                return ResourceManager.GetString("EveryOne", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Назад.
        /// </summary>
        public static string GiftedProductViewButtonCancel {
            get {
                return ResourceManager.GetString("GiftedProductViewButtonCancel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Применить.
        /// </summary>
        public static string GiftedProductViewButtonOk {
            get {
                return ResourceManager.GetString("GiftedProductViewButtonOk", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Выберите заменяемое блюдо.
        /// </summary>
        public static string GiftedProductViewDataGridChooseDish {
            get {
                return ResourceManager.GetString("GiftedProductViewDataGridChooseDish", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Название блюда.
        /// </summary>
        public static string GiftedProductViewDataGridDishesNames {
            get {
                return ResourceManager.GetString("GiftedProductViewDataGridDishesNames", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Подарочные блюда.
        /// </summary>
        public static string GiftedProductViewTitle {
            get {
                return ResourceManager.GetString("GiftedProductViewTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Назад.
        /// </summary>
        public static string GuestRegistrationButtonCancel {
            get {
                return ResourceManager.GetString("GuestRegistrationButtonCancel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Зарегистрировать.
        /// </summary>
        public static string GuestRegistrationButtonRegister {
            get {
                return ResourceManager.GetString("GuestRegistrationButtonRegister", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Дата рождения.
        /// </summary>
        public static string GuestRegistrationLabelDateOfBirth {
            get {
                return ResourceManager.GetString("GuestRegistrationLabelDateOfBirth", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Пол.
        /// </summary>
        public static string GuestRegistrationLabelGender {
            get {
                return ResourceManager.GetString("GuestRegistrationLabelGender", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Имя.
        /// </summary>
        public static string GuestRegistrationLabelName {
            get {
                return ResourceManager.GetString("GuestRegistrationLabelName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Отчество.
        /// </summary>
        public static string GuestRegistrationLabelPatronomic {
            get {
                return ResourceManager.GetString("GuestRegistrationLabelPatronomic", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Телефон.
        /// </summary>
        public static string GuestRegistrationLabelPhone {
            get {
                return ResourceManager.GetString("GuestRegistrationLabelPhone", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Фамилия.
        /// </summary>
        public static string GuestRegistrationLabelSurname {
            get {
                return ResourceManager.GetString("GuestRegistrationLabelSurname", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Сертификат не найден по номеру.
        /// </summary>
        public static string HandleExceptionHelperCertificateNotFoundError {
            get {
                return ResourceManager.GetString("HandleExceptionHelperCertificateNotFoundError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Заказ был изменен, попробуйте повторить!.
        /// </summary>
        public static string HandleExceptionHelperEntityModifiedError {
            get {
                return ResourceManager.GetString("HandleExceptionHelperEntityModifiedError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Активированные сертификаты.
        /// </summary>
        public static string LoyaltyButtonApliedCertificates {
            get {
                return ResourceManager.GetString("LoyaltyButtonApliedCertificates", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Проверка баланса.
        /// </summary>
        public static string LoyaltyButtonBalanceCheck {
            get {
                return ResourceManager.GetString("LoyaltyButtonBalanceCheck", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Продажа сертификатов.
        /// </summary>
        public static string LoyaltyButtonCertificatesForSell {
            get {
                return ResourceManager.GetString("LoyaltyButtonCertificatesForSell", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Покинуть заведение.
        /// </summary>
        public static string LoyaltyButtonCheckoutGuest {
            get {
                return ResourceManager.GetString("LoyaltyButtonCheckoutGuest", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Посетить заведение.
        /// </summary>
        public static string LoyaltyButtonGuestCheckin {
            get {
                return ResourceManager.GetString("LoyaltyButtonGuestCheckin", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Активированные промокоды.
        /// </summary>
        public static string LoyaltyButtonPromocodes {
            get {
                return ResourceManager.GetString("LoyaltyButtonPromocodes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Зарегистрировать гостя.
        /// </summary>
        public static string LoyaltyButtonRegisterNewGuest {
            get {
                return ResourceManager.GetString("LoyaltyButtonRegisterNewGuest", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Считайте карту или QR-код со смартфона.
        /// </summary>
        public static string LoyaltyButtonsCardOrQrCodeMessage {
            get {
                return ResourceManager.GetString("LoyaltyButtonsCardOrQrCodeMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Введите телефон гостя в международном формате..
        /// </summary>
        public static string LoyaltyButtonsInputPhoneMessage {
            get {
                return ResourceManager.GetString("LoyaltyButtonsInputPhoneMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Для гостя {0} был активирован сертификат с номером {1} на сумму {2}.
        /// </summary>
        public static string LoyaltyHelperCertificateDialogWindowMessage {
            get {
                return ResourceManager.GetString("LoyaltyHelperCertificateDialogWindowMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Нет.
        /// </summary>
        public static string LoyaltyHelperCertificateDialogWindowWarningButtonNo {
            get {
                return ResourceManager.GetString("LoyaltyHelperCertificateDialogWindowWarningButtonNo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Да.
        /// </summary>
        public static string LoyaltyHelperCertificateDialogWindowWarningButtonYes {
            get {
                return ResourceManager.GetString("LoyaltyHelperCertificateDialogWindowWarningButtonYes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Предупреждение!.
        /// </summary>
        public static string LoyaltyHelperCertificateDialogWindowWarningTitle {
            get {
                return ResourceManager.GetString("LoyaltyHelperCertificateDialogWindowWarningTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Не удалось добавить скидку к заказу, пожалуйста, проверьте в ролике, выбран ли тип, необходимо ли удаление существующих скидок из заказа, а также параметры настройки плагина. После исправления выбранного варианта снова представьте плагин в лоялти и перезапустите программу..
        /// </summary>
        public static string LoyaltyProviderAddDiscountToOrderErrorMessage {
            get {
                return ResourceManager.GetString("LoyaltyProviderAddDiscountToOrderErrorMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Ошибка при добавлении блюда в заказ.
        /// </summary>
        public static string LoyaltyProviderAddingGiftProductIdError {
            get {
                return ResourceManager.GetString("LoyaltyProviderAddingGiftProductIdError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Ошибка при добавлении гостя к заказу.
        /// </summary>
        public static string LoyaltyProviderErrorAddGuestMessage {
            get {
                return ResourceManager.GetString("LoyaltyProviderErrorAddGuestMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Баланс гостя {0} : {1}..
        /// </summary>
        public static string LoyaltyProviderGuestBalanceMessage {
            get {
                return ResourceManager.GetString("LoyaltyProviderGuestBalanceMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Отсутствует или неверный ID блюда подарка..
        /// </summary>
        public static string LoyaltyProviderIncorrectGiftProductIdError {
            get {
                return ResourceManager.GetString("LoyaltyProviderIncorrectGiftProductIdError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Блюдо успешно добавлено в заказ!.
        /// </summary>
        public static string LoyaltyProviderSuccessAddGiftProductMessage {
            get {
                return ResourceManager.GetString("LoyaltyProviderSuccessAddGiftProductMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Гостя успешно добавлен в заказ!.
        /// </summary>
        public static string LoyaltyProviderSuccessAddGuestMessage {
            get {
                return ResourceManager.GetString("LoyaltyProviderSuccessAddGuestMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Гость успешно выписан!.
        /// </summary>
        public static string LoyaltyProviderSuccessfullyChecoutGuestMessage {
            get {
                return ResourceManager.GetString("LoyaltyProviderSuccessfullyChecoutGuestMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Назад.
        /// </summary>
        public static string NotificationWindowViewButtonOk {
            get {
                return ResourceManager.GetString("NotificationWindowViewButtonOk", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Проверка заказа.
        /// </summary>
        public static string OrderChangeServiceProgressBarMessage {
            get {
                return ResourceManager.GetString("OrderChangeServiceProgressBarMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ConfigToken.
        /// </summary>
        public static string PluginConfigHelperConfigTokenParameterName {
            get {
                return ResourceManager.GetString("PluginConfigHelperConfigTokenParameterName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ConfigUrl.
        /// </summary>
        public static string PluginConfigHelperConfigUrlParameterName {
            get {
                return ResourceManager.GetString("PluginConfigHelperConfigUrlParameterName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Ошибка при получении настроек плагина: {0} .
        /// </summary>
        public static string PluginSettingsHelperGetSettingsError {
            get {
                return ResourceManager.GetString("PluginSettingsHelperGetSettingsError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Внимание! На терминале отсутствует интернет соединение, плагин будет использовать последние полученные настройки.
        /// </summary>
        public static string PluginSettingsHelperUseSettingsFromCacheMessage {
            get {
                return ResourceManager.GetString("PluginSettingsHelperUseSettingsFromCacheMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Назад.
        /// </summary>
        public static string PromocodeItemsButtonCancel {
            get {
                return ResourceManager.GetString("PromocodeItemsButtonCancel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Добавить.
        /// </summary>
        public static string PromocodeItemsViewButtonAdd {
            get {
                return ResourceManager.GetString("PromocodeItemsViewButtonAdd", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Удалить.
        /// </summary>
        public static string PromocodeItemsViewButtonDelete {
            get {
                return ResourceManager.GetString("PromocodeItemsViewButtonDelete", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Активированные промокоды.
        /// </summary>
        public static string PromocodeItemsViewTitle {
            get {
                return ResourceManager.GetString("PromocodeItemsViewTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Не удалось списать бонусы с заказа!.
        /// </summary>
        public static string DordevioBonusesPaymentProcessorAddPaymentError {
            get {
                return ResourceManager.GetString("DordevioBonusesPaymentProcessorAddPaymentError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Вы можете списывать бонусами в плагине лояльности только со страницы оплаты.
        /// </summary>
        public static string DordevioBonusesPaymentProcessorUseOnlyFromPayScreenError {
            get {
                return ResourceManager.GetString("DordevioBonusesPaymentProcessorUseOnlyFromPayScreenError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Вы не можете списать бонусы со счета гостя, так как он не посетил заведение ({0}).
        /// </summary>
        public static string DordevioBonusesPaymentProcessorUseWithotCheckinError {
            get {
                return ResourceManager.GetString("DordevioBonusesPaymentProcessorUseWithotCheckinError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Вы не можете использовать данное поле для оплаты сертификатами..
        /// </summary>
        public static string DordevioCertificatePaymentProcessorUseFromUIError {
            get {
                return ResourceManager.GetString("DordevioCertificatePaymentProcessorUseFromUIError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Не удалось посетить заведение!.
        /// </summary>
        public static string DordevioControllerCheckinError {
            get {
                return ResourceManager.GetString("DordevioControllerCheckinError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Не удалось выписать гостя из текущего заказа!..
        /// </summary>
        public static string DordevioControllerCheckoutError {
            get {
                return ResourceManager.GetString("DordevioControllerCheckoutError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Не удалось получить лояльность!.
        /// </summary>
        public static string DordevioControllerGetloyaltyError {
            get {
                return ResourceManager.GetString("DordevioControllerGetloyaltyError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Не удалось выписать гостя, так как он не зарегистрирован в текущем заказе..
        /// </summary>
        public static string DordevioControllerGuestNotFoundInOrderError {
            get {
                return ResourceManager.GetString("DordevioControllerGuestNotFoundInOrderError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Не найден гость {0}..
        /// </summary>
        public static string DordevioControllerGuestNotFrondError {
            get {
                return ResourceManager.GetString("DordevioControllerGuestNotFrondError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Визит подтвержден!.
        /// </summary>
        public static string DordevioControllerSuccessCheckinMessage {
            get {
                return ResourceManager.GetString("DordevioControllerSuccessCheckinMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Скидка настроена неверно!.
        /// </summary>
        public static string DordevioPluginDiscountConfigurationError {
            get {
                return ResourceManager.GetString("DordevioPluginDiscountConfigurationError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Не удалось запустить сервер iikoWaiter.
        /// </summary>
        public static string DordevioPluginIikoWaiterServerStartingError {
            get {
                return ResourceManager.GetString("DordevioPluginIikoWaiterServerStartingError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Настройки плагина.
        /// </summary>
        public static string DordevioPluginSettingsButtonCaption {
            get {
                return ResourceManager.GetString("DordevioPluginSettingsButtonCaption", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Возникла внутренняя ошибка плагина..
        /// </summary>
        public static string DordevioPluginSettingsInternalErrorMessage {
            get {
                return ResourceManager.GetString("DordevioPluginSettingsInternalErrorMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Плагин был успешно запущен.
        /// </summary>
        public static string DordevioPluginStartedSuccessfully {
            get {
                return ResourceManager.GetString("DordevioPluginStartedSuccessfully", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Гость с данной картой уже существует, возврат к предыдущей операции..
        /// </summary>
        public static string SearchByCardExceptionMessage {
            get {
                return ResourceManager.GetString("SearchByCardExceptionMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Гость с данным номером телефона уже существует, возврат к предыдущей операции..
        /// </summary>
        public static string SearchByPhoneExceptionMessage {
            get {
                return ResourceManager.GetString("SearchByPhoneExceptionMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Назад.
        /// </summary>
        public static string ShowBalanceBonusWriteOffButtonCancel {
            get {
                return ResourceManager.GetString("ShowBalanceBonusWriteOffButtonCancel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Баланс:.
        /// </summary>
        public static string ShowBalanceBonusWriteOffLabelBalance {
            get {
                return ResourceManager.GetString("ShowBalanceBonusWriteOffLabelBalance", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Списать.
        /// </summary>
        public static string ShowBalanceBonusWriteOffLabelButtonWriteOff {
            get {
                return ResourceManager.GetString("ShowBalanceBonusWriteOffLabelButtonWriteOff", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Гость:.
        /// </summary>
        public static string ShowBalanceBonusWriteOffLabelClientName {
            get {
                return ResourceManager.GetString("ShowBalanceBonusWriteOffLabelClientName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Скидки и бонусы.
        /// </summary>
        public static string ShowBalanceBonusWriteOffTitle {
            get {
                return ResourceManager.GetString("ShowBalanceBonusWriteOffTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Списать бонусов.
        /// </summary>
        public static string ShowBalanceInputBonusesAmountTitle {
            get {
                return ResourceManager.GetString("ShowBalanceInputBonusesAmountTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Транзакция {0} успешно отменена!.
        /// </summary>
        public static string SubscriptionsHandlerSuccessRemoveTransactionMessage {
            get {
                return ResourceManager.GetString("SubscriptionsHandlerSuccessRemoveTransactionMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Транзакция {0} успешно возвращена к счету гостя!.
        /// </summary>
        public static string SubscriptionsHandlerSuccessReturnTransactionMessage {
            get {
                return ResourceManager.GetString("SubscriptionsHandlerSuccessReturnTransactionMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Введен неверный токен конфигурации плагина..
        /// </summary>
        public static string TransportApiClintIncorrectTokenError {
            get {
                return ResourceManager.GetString("TransportApiClintIncorrectTokenError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Порт установлен ранее и занят другим процессом..
        /// </summary>
        public static string WaiterPortReservedMessage {
            get {
                return ResourceManager.GetString("WaiterPortReservedMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Закрыть.
        /// </summary>
        public static string WebBrowserViewButtonClose {
            get {
                return ResourceManager.GetString("WebBrowserViewButtonClose", resourceCulture);
            }
        }
    }
}
