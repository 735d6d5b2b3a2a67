using System;

namespace WELRINEX.Polux.Communication
{
    /// <summary>
    /// Monitoring sur les Gains/Offsets.
    /// 
    /// Ecriture masquée sur la version orange.
    /// 
    /// 9482 - Gain left
    /// 9595 - Offset left
    /// 9708 - Gain right
    /// 9821 - Offset right
    /// </summary>
    public enum PoluxCommands
    {
        /// <summary>
        /// Commmande non définie.
        /// </summary>
        Undefined = 0,


        /// <summary>
        /// Démarre mesure.
        /// </summary>
        StartMeasurement = 1,


        /// <summary>
        /// lecture mesure.
        /// </summary>
        GetMeasurement = 2,


        /// <summary>
        /// Lecture du vissage.
        /// </summary>
        GetScrewMeasurement = 3,


        // Information sur le device.

        /// <summary>
        /// Numéro de série.
        /// </summary>
        GetSerialNumber = 101,


        /// <summary>
        /// Code.
        /// </summary>
        GetCode = 102,


        /// <summary>
        /// Version de firmware.
        /// </summary>
        GetFirmwareVersion = 103,


        /// <summary>
        /// Nombre de mesures fines totales.
        /// </summary>
        GetTotalMeasurementCount = 104,


        /// <summary>
        /// Date
        /// </summary>
        GetDate = 105,


        /// <summary>
        /// Heure.
        /// </summary>
        GetTime = 106,


        /// <summary>
        /// Date de calibration.
        /// </summary>
        GetCalibrationDate = 107,


        /// <summary>
        /// Heure de calibration.
        /// </summary>
        GetCalibrationTime = 108,


        /// <summary>
        /// Compteur de mesures depuis calibration.
        /// </summary>
        GetCalibrationMeasurementCount = 109,


        /// <summary>
        /// Compteur de mesures en mémoire interne.
        /// </summary>
        GetMemoryMeasurementCount = 110,


        /// <summary>
        /// Ecriture du numéro de série.
        /// </summary>
        SetSerialNumber = 111,


        /// <summary>
        /// Ecriture du code.
        /// </summary>
        SetCode = 112,


        /// <summary>
        /// Ecriture de la date.
        /// </summary>
        SetDate = 113,


        /// <summary>
        /// Ecriture de l'heure.
        /// </summary>
        SetTime = 114,


        /// <summary>
        /// A partir de la version 8247.
        /// 
        /// Ecrire la longueur des spins pour le calcul de la force corrigée.
        ///             
        /// Longueur des Spins à repercuter ( incrément tous les 2 spins donc 5.5mm).
        /// 
        /// Valeur par défaut = 5500.
        /// </summary>
        SetSpinsLength = 115,


        /// <summary>
        /// A partir de la version 8247.
        /// 
        /// Changer l'orientation.
        /// 
        /// True = Portrait.
        /// False = Paysage.
        /// </summary>
        SetScreenOrientation = 116,


        /// <summary>
        /// RW.
        /// 
        /// Temps total d'enregistrement ( 2s par défaut).
        /// </summary>
        GetTotalScrewTime = 117,


        /// <summary>
        /// RW
        /// 
        /// Temps de calibration rapide ( doit finir avant le temps d'enregistrement).
        /// </summary>
        GetFastScrewTime = 118,


        /// <summary>
        /// 
        /// RW
        /// 
        /// La tension doit être inférieure à cette valeur pour commencer l'enregistrement.
        /// 
        /// Valeur par défaut = 20.
        /// 
        /// </summary>
        GetDetection01 = 119,


        /// <summary>
        /// RW
        /// 
        /// Valeur de tension à atteindre le premier distingo.
        /// </summary>
        GetDetection02 = 120,


        /// <summary>
        /// RW
        /// 
        /// Valeur de tension à atteindre pour le second distingo.
        /// </summary>
        GetDetection03 = 121,


        /// <summary>
        /// Writing counterpart of GetTotalScrewTime; the total recording time, 2 s by default.
        /// </summary>
        SetTotalScrewTime = 122,


        /// <summary>
        /// Writing counterpart of GetFastScrewTime; the fast calibration must end before the total
        /// recording time.
        /// </summary>
        SetFastScrewTime = 123,


        /// <summary>
        /// Writing counterpart of GetDetection01; the voltage must be below this value before
        /// recording starts, 20 by default.
        /// </summary>
        SetDetection01 = 124,


        /// <summary>
        /// Writing counterpart of GetDetection02; the voltage to reach for the first distinction.
        /// </summary>
        SetDetection02 = 125,


        /// <summary>
        /// Writing counterpart of GetDetection03; the voltage to reach for the second distinction.
        /// </summary>
        SetDetection03 = 126,

        /// <summary>
        /// Mettre à jour les points de duplication pour la force //moisture.
        /// 
        /// 3 bytes.
        /// pos 0 : l_yb = (mm <<2) | ((mm10>5)?2:0) | 1.
        /// pos 1 : m_yb = 10*(mm - 35) | ((mm25>12)?0x80:0) | 0x40
        /// pos 2 : l_dRatio
        /// </summary>
        SetMeasurementPointsDuplication = 127,


        /// <summary>
        /// Lire le points de duplication pour la force // moisture.
        /// 
        /// 3 bytes.
        /// pos 0 : l_yb = (mm <<2) | ((mm10>5)?2:0) | 1.
        /// pos 1 : m_yb = 10*(mm - 35) | ((mm25>12)?0x80:0) | 0x40
        /// pos 2 : l_dRatio
        /// </summary>
        GetMeasurementPointsDuplication = 128,

        /// <summary>
        /// En décimal, X/1000 du BOX dans la reponse ASCII.
        /// 
        /// Version superieure du box ( mise en tension du fil par le mécanicien).
        /// </summary>
        SetMechanicVersion = 129,

        /// <summary>
        /// Reading counterpart of SetMechanicVersion, given in thousandths as for the write.
        /// </summary>
        GetMechanicVersion = 130,

        /// <summary>
        /// Reading counterpart of SetScreenOrientation, where true is portrait and false is
        /// landscape.
        /// </summary>
        GetScreenOrientation = 131,

        /// <summary>
        /// Read-only; this list has no matching write command.
        /// </summary>
        GetElectronicVersion = 132,

        /// <summary>
        /// Writing counterpart of GetForceFactor.
        /// </summary>
        SetForceFactor = 133,

        /// <summary>
        /// Reading counterpart of SetForceFactor.
        /// </summary>
        GetForceFactor = 134,

        /// <summary>
        /// Writing counterpart of GetAutoScrewInTrigger.
        /// </summary>
        SetAutoScrewInTrigger = 135,

        /// <summary>
        /// Reading counterpart of SetAutoScrewInTrigger.
        /// </summary>
        GetAutoScrewInTrigger = 136,

        // Application de calibration.

        /// <summary>
        /// Ecriture de l'offset force.
        /// </summary>
        SetCalibrationForceZero = 201,


        /// <summary>
        /// Ecriture de la valeur de force pour calcul du gain.
        /// </summary>
        SetManualCalibrationForceValue = 202,


        /// <summary>
        /// Ecriture de la valeur de force pour calcul du gain.
        /// 
        /// Mécanique modifiée.
        /// 
        /// </summary>
        SetAutomaticCalibrationForceValue = 203,


        /// <summary>
        /// Ecriture de l'information d'humidité pour corélation signal Ultra Son.
        /// </summary>
        SetCalibrationMoistureValue = 204,


        /// <summary>
        /// Lecture de la force instantanée (ne sauvegarde pas la valeur).
        /// </summary>
        ReadForce = 205,


        /// <summary>
        /// Lecture de l' humidité instantanée (ne sauvegarde pas la valeur).
        /// </summary>
        ReadMoisture = 206,


        /// <summary>
        /// Lecture de la température instantanée.
        /// </summary>
        ReadTemperature = 207,


        /// <summary>
        /// Ecriture de la date pour calibration.
        /// </summary>
        SetCalibrationDate = 208,


        /// <summary>
        /// Ecriture de l'heure pour calibration.
        /// </summary>
        SetCalibrationTime = 209,


        /// <summary>
        /// Remise à zéro du compteur de mesure de calibration.
        /// </summary>
        ResetCalibrationMeasurementCount = 210,


        /// <summary>
        /// Remise à zéro du flag memory dispo et le comptage des mesures.
        /// </summary>
        ClearMeasurementsMemory = 211,


        /// <summary>
        /// Remise à zéro du compteur de mesures (stock interne).
        /// </summary>
        ResetMeasurementCount = 212,


        /// <summary>
        /// Remise à zéro de l'index sur les mesures prises en autonomes.
        /// </summary>
        ResetAutonomousMeasurementIndex = 213,


        /// <summary>
        /// Durée d'extinction automatique.
        /// </summary>
        SetAutoSwitchOffTime = 214,


        /// <summary>
        /// Durée de la mesure d'humidité.
        /// </summary>
        SetMoistureMeasurementDuration = 215,


        /// <summary>
        /// Allumer tous les pixels de l'écran.
        /// </summary>
        LightUpScreenPixels = 216,


        /// <summary>
        /// Allumme toutes les LEDs (D02, D03, D11) sur la carte entrée/sortie.
        /// </summary>
        LightUpLEDs = 217,


        /// <summary>
        /// Eteint l'application.
        /// </summary>
        SwitchOff = 218,


        /// <summary>
        /// Retour au paramètres d'usine.
        /// Attention ceci écrase la bluetooth aussi.
        /// </summary>
        FactoryReset = 219,


        /// <summary>
        /// Envoyer au démarrage.
        /// </summary>
        StartCalibrationProcedure = 220,


        /// <summary>
        /// Durée en seconde d'extinction automatique.
        /// </summary>
        GetAutoSwitchOffTime = 221,


        /// <summary>
        /// Durée en ms de la mesure d'humidité.
        /// </summary>
        GetMoistureMeasurementDuration = 222,


        /// <summary>
        /// Ecriture du type de device.
        /// </summary>
        SetDeviceType = 223,


        /// <summary>
        /// Lecture du type de device.
        /// </summary>
        GetDeviceType = 224,


        // Gain et Offset pour la partie calibration.
        #region Gain and offset

        /// <summary>
        /// Lecture du gain gauche.
        /// </summary>
        GetLeftCalibrationGain = 225,


        /// <summary>
        /// Ecriture du gain gauche.
        /// </summary>
        SetLeftCalibrationGain = 226,

        /// <summary>
        /// Lecture de l'offset gauche.
        /// </summary>
        GetLeftCalibrationOffset = 227,


        /// <summary>
        /// Ecriture de l'offset gauche.
        /// </summary>
        SetLeftCalibrationOffset = 228,


        /// <summary>
        /// Lecture du gain droit.
        /// </summary>
        GetRightCalibrationGain = 229,


        /// <summary>
        /// Ecriture du gain droit.
        /// </summary>
        SetRightCalibrationGain = 230,


        /// <summary>
        /// Lecture de l'offset droit.
        /// </summary>
        GetRightCalibrationOffset = 231,


        /// <summary>
        /// Ecriture de l'offset droit.
        /// </summary>
        SetRightCalibrationOffset = 232,

        #endregion


        // Commandes à douze octets avec la protection d'intégrité sur 2 octets.

        /// <summary>
        /// Attente de la mesure PoluxIV.
        /// </summary>
        WaitPoluxIVMeasurement = 9000,


        /// <summary>
        /// Envoyer le code à quatre caractères ASCII pour être acquitté sur PoluxIV.
        /// </summary>
        SendPoluxIVCode = 9001,


        /// <summary>
        /// Remplacer le nom bluetooth.
        /// </summary>
        SetBluetoothName = 9002

    }
}
